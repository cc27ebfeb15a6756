/*
 * Sends one SDR_SETUP_READ packet through the SCPPort passed to the constructor and writes the
 * reply's data bytes to localFile. A failed send sets status and error instead.
 */
using System.IO;
using Garvevex.DeviceActions;
using Garvevex.SCP;

namespace Garvevex.SDR
{
    /// <summary>
    /// Reads the SDR's setup file in one SDR_SETUP_READ request and reply into LocalFile.
    /// </summary>
    public class SetupGet : FileGet
    {
        protected SCPPort port;

        public override int CurrentPacket
        {
            // Progress is fixed at packet 1 of 1 because the whole file comes back in one reply.
            get { return 1; }
        }

        public override int TotalPackets
        {
            get { return 1; }
        }

        protected override void GetFile()
        {
            Packet request = new Packet(EOpcodes.SDR_SETUP_READ);
            Packet response = new Packet();

            if (port.Send(request, response))
            {
                byte[] data = response.GetData();
                status = "Saving " + data.Length.ToString() + " bytes";
                // Cancel is checked after the reply has arrived, so cancelling at that point skips
                // only the write and leaves localFile untouched.
                if (cancel)
                    return;
                File.WriteAllBytes(localFile, data);
            }
            else
            {
                status = "Failed communicating with SDR.";
                error = true;
            }
        }

        public SetupGet(SCPPort port)
        {
            this.port = port;
        }
    }
}
