/*
 * Names the two ways of talking to the device: Modbus or command line.
 */
namespace Garvevex.Xpert
{
    public enum EProtocols
    {
        Modbus,
        CommandLine
    }
}
