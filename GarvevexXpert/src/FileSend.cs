/*
 * Uploads LocalFile to the device. The YMODEM command is sent over a new command-line session, and
 * once the device answers that it is ready to receive, a YModem sender on the same port transfers
 * the file. Packet counts come from the sender, and Cancel aborts both the transfer and the
 * command-line wait.
 */
#region

using Garvevex.DeviceActions;
using Garvevex.SerialComm;

#endregion

namespace Garvevex.Xpert
{
    public class FileSend : DeviceActions.FileSend
    {
        protected CommandLine cl;
        protected SerialPort port;
        protected YModem ymod;

        public FileSend(SerialPort port)
        {
            InitStateVars();
            this.port = port;
            cl = new CommandLine(port);
        }

        public override int CurrentPacket
        {
            get { return ymod != null ? ymod.nPacketCount : 0; }
        }

        public override int TotalPackets
        {
            // Uses the same estimate as the download: the total divided by 1024, plus one.
            get { return ymod != null ? (int) (ymod.GetTotal()/1024) + 1 : 0; }
        }

        public override void Cancel()
        {
            base.Cancel();
            if (ymod != null)
            {
                ymod.Abort();
            }
            if (cl != null)
            {
                cl.Cancel = true;
            }
        }

        protected override void SendFile()
        {
            // A fresh session in the field, so Cancel stops the wait for "Ready to receive".
            cl = new CommandLine(port);
            if (cl.Command("YMODEM", "Ready to receive"))
            {
                if (!cancel)
                {
                    ymod = new YModem(port);
                    // When the failure comes from Cancel, the YModem message stays in status but
                    // error is not set.
                    if (!ymod.SendFile(LocalFile))
                    {
                        status = "ymodem error: " + ymod.GetYModemError(ymod.GetYModemErrorCode());
                        if (!cancel)
                            error = true;
                    }
                }
            }
            else
            {
                error = true;
                status = "Error starting ymodem transfer";
            }
        }
    }
}
