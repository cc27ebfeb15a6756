/*
 * Defines the connection kinds, device actions and log download types that polling tasks select
 * from.
 */
using System.Windows.Forms;
using Garvevex.Satlink;
using Garvevex.SCP;
using Garvevex.Modbus;
using Garvevex.Xpert;

namespace AutoPoll
{
	public enum EConnections
	{
		Direct,
		Modem,
		TCPIP,
		Redirector
	};

	public enum EDeviceActions
	{
		DownloadLog,
		SyncTime,
		GetSetup,
		SendSetup,
		Capture
	}

	public enum EDownloadTypes
	{
		SinceLast,
		RecentSpan,
		WholeLog,
		Yesterday
	}
}
