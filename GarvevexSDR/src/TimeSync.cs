using System;
using Garvevex.SCP;

namespace Garvevex.SDR
{
    /// <summary>
    /// Sets the SDR's clock to this machine's time plus LocalTimeOffset (one SDR_TIME_SET packet,
    /// answered with a bool).
    /// </summary>
    public class TimeSync : Garvevex.DeviceActions.TimeSync
    {
        protected SCPPort port;

        protected override void Sync()
        {
            Packet send = new Packet(EOpcodes.SDR_TIME_SET);
            Packet response = new Packet();

            send.AddTime(DateTime.Now + LocalTimeOffset);

            if (port.Send(send, response))
            {
                if (response.GetBool(0) == false)
                {
                    status = "SDR rejected the time.";
                    error = true;
                }
            }
            else
            {
                status = "Failed communicating with SDR.";
                error = true;
            }
        }

        public TimeSync(SCPPort port)
        {
            this.port = port;
        }
    }
}
