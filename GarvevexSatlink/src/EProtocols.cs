/*
 * Names the supported link protocols; SCP, at zero, is the sole member.
 */
namespace Garvevex.Satlink
{
	public enum EProtocols
	{
		SCP = 0,
	}
}
