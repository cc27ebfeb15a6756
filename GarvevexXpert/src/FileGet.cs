/*
 * Downloads one file from the device. A YMODEM command is sent over the command line, and once the
 * device reports that it is ready to send, a YModem receiver on the same port writes the file to
 * LocalFile. Progress comes from the receiver's packet count, and Cancel aborts both the transfer
 * and any pending command-line wait.
 */
#region

using Garvevex.DeviceActions;
using Garvevex.SerialComm;

#endregion

namespace Garvevex.Xpert
{
    public class FileGet : DeviceActions.FileGet
    {
        protected CommandLine cl;
        protected SerialPort port;
        protected YModem ymod;

        public FileGet(SerialPort port)
        {
            this.port = port;
            cl = new CommandLine(port);
        }

        public override int CurrentPacket
        {
            get { return ymod != null ? ymod.nPacketCount : 0; }
        }

        public override int TotalPackets
        {
            // Assumes 1024-byte packets and adds one, so a total of 3072 gives 4.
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

        protected override void GetFile()
        {
            int retVal = -1;
            string[] resps = {"Ready to send", "No files to send"};
            // Names that contain spaces are wrapped in double quotes unless they already start
            // with one.
            if (remoteFile.Contains(" "))
                if (remoteFile.StartsWith("\""))
                    retVal = cl.Command("YMODEM " + remoteFile, resps);
                else
                    retVal = cl.Command("YMODEM \"" + remoteFile + '\"', resps);
            else
                retVal = cl.Command("YMODEM " + remoteFile, resps);

            // Index 0 means the device is ready to send and 1 means it has no file. -1 means
            // either no echo came back or neither reply appeared.
            if (retVal == 0)
            {
                if (!cancel)
                {
                    ymod = new YModem(port);
                    if (!ymod.ReceiveFile(LocalFile))
                    {
                        // When the failure comes from Cancel, the YModem message stays in status
                        // but error is not set.
                        status = "ymodem error: " + ymod.GetYModemError(ymod.GetYModemErrorCode());
                        if (!cancel)
                            error = true;
                    }
                }
            }
            else
            {
                error = true;
                if (retVal == 1)
                    status = "File not found on target";
                else
                    status = "Error starting ymodem transfer";
            }
        }
    }
}
