/*
 * Sets a Satlink's clock over an SCP port to the PC's local time plus an offset, throwing
 * TimeSyncException if the send fails or the device rejects the time.
 */
using System;
using Garvevex.DeviceActions;
using Garvevex.SCP;


namespace Garvevex.Satlink
{
	public class TimeSyncException : System.ApplicationException
	{
		public TimeSyncException() : base() {}
		public TimeSyncException(String message) : base(message) {}
		public TimeSyncException(String message, System.Exception inner) : base(message, inner) {}
	}


	public class TimeSync : Garvevex.DeviceActions.TimeSync
	{
		protected SCPPort port;


		protected override void Sync()
		{
			Packet send = new Packet(EOpcodes.SatlinkTimeSet);
			Packet receive = new Packet();

			// Adding LocalTimeOffset shifts the sent time: a one-hour offset sends 13:00 when the
			// PC reads 12:00.
			send.AddTime(DateTime.Now + LocalTimeOffset);

			if (port.Send(send, receive))
			{
				// A false leading boolean in the reply means the device refused the time.
				if (!receive.GetBool(0))
					throw new TimeSyncException("The device rejected the provided time.");
			} 
			else 
			{
				throw new TimeSyncException("Communication error."); 
			}			

		}

				

		public TimeSync(SCPPort port)
		{
			this.port = port;
		}
	}
}
