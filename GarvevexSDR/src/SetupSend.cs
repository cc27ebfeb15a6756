/*
 * Sends a local setup file to the SDR as a single packet and reports the result only through the
 * status and error fields. Progress is therefore fixed at one packet out of one.
 */
using System.IO;
using Garvevex.DeviceActions;
using Garvevex.SCP;

namespace Garvevex.SDR
{
    /// <summary>
    /// This class is derived from Garvevex.DeviceActions.FileSend.
    /// It's purpose is to encapsulate the SDR-specific features.
    /// </summary>
    public class SetupSend : FileSend
    {
        protected SCPPort port;

        public override int CurrentPacket
        {
            get { return 1; }
        }

        public override int TotalPackets
        {
            get { return 1; }
        }

        /// <summary>
        /// The real work goes here.
        /// </summary>
        protected override void SendFile()
        {
            Packet length = new Packet(EOpcodes.SDR_SETUP_WRITE_LENGTH);
            Packet response = new Packet();
            FileStream input = new FileStream(localFile, FileMode.Open, FileAccess.Read);
            BinaryReader reader = new BinaryReader(input);

            // The whole file is read into memory and added to the packet's data, so its length
            // must fit in an int.
            byte[] data = new byte[input.Length];
            reader.Read(data, 0, (int)input.Length);
            length.AddData(data);

            if (port.Send(length, response))
            {
                // The first bool of the reply tells whether the SDR accepted the setup.
                if (response.GetBool(0) == false)
                {
                    status = "SDR rejected the setup file.";
                    error = true;
                }
            }
            else
            {
                status = "Failed communicating with SDR.";
                error = true;
            }

            // Reached after either outcome, so both streams are closed on success and on
            // rejection.
            reader.Close();
            input.Close();
        }

        public SetupSend(SCPPort port)
        {
            this.port = port;
        }
    }
}
