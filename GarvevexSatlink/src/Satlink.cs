/*
 * Logs in to a Satlink by sending the password in a LogIn packet over an SCP port, returning true
 * when any reply comes back.
 */
using System.Diagnostics;

using Garvevex.SCP;

namespace Garvevex.Satlink
{
	public static class Satlink
	{
		public static bool Login(string password, SatlinkSCPPort port)
		{
			bool rv = false;

			Packet send = new Packet(EOpcodes.LogIn);
			Packet receive = new Packet();

			// add the password
			send.AddString(password);

			if (port.Send(send, receive))
			{
				if (receive.GetData().Length > 0)
					Trace.WriteLine("Satlink granted access level: " + receive.GetINT8(0).ToString());

				// Any non-empty reply counts as success, whatever access level it carries.
				if (receive.GetData().Length > 0)
					rv = true;
				
			} 
			else
			{
				System.Diagnostics.Trace.WriteLine("No response to login request."); 
			}

			return rv;
		}
	}
}
