/*
 * Opens the log item for StartTime..EndTime, reads its reported size in packets through
 * ItemPackets.Read, then stops on cancel or an empty range. Otherwise it keeps the text up to the
 * last CRLF, rewrites each line and appends the result to OutputFile as ASCII.
 */
using System;
using System.IO;
using System.Text;

namespace Garvevex.Modbus
{
    /// <summary>
    /// Downloads the lines of LogFile in StartTime..EndTime (see ModbusMap) and appends the whole
    /// lines to OutputFile, as the command-line download does: the first comma of each line, between
    /// date and time, becomes a space unless SeparateDateTime.
    /// </summary>
    public class LogDownload : DeviceActions.LogDownload
    {
        protected SerialMaster master;
        private readonly ItemPackets packets = new ItemPackets();

        public LogDownload(SerialMaster master)
        {
            this.master = master;
            DataBytesPerPacket = ModbusMap.MaxPacketBytes;
        }

        public int DataBytesPerPacket { get; set; }

        public override int CurrentPacket
        {
            get { return packets.Current; }
        }

        protected override void Download()
        {
            packets.Current = 0;
            status = "Opening log " + LogFile + "...";
            int size = ModbusMap.OpenItem(master, ModbusMap.OpenLogRead, LogFile, StartTime, EndTime, 0);
            // The cancel lambda lets Read see a Cancel() made mid-download, and the status
            // callback reports packet progress.
            byte[] data = packets.Read(master, size, DataBytesPerPacket, "Downloading packet {0} of {1}", () => cancel, s => status = s);
            if (cancel)
            {
                status = "Cancelled";
                return;
            }
            // Zero size means the range held no data, so OutputFile is not touched.
            if (size == 0)
            {
                status = "No data available for download.";
                return;
            }

            // only whole lines are written
            string text = Encoding.ASCII.GetString(data);
            int end = text.LastIndexOf("\r\n", StringComparison.Ordinal);
            // With no CRLF at all nothing is written and the status is not updated.
            if (end < 0)
                return;
            var output = new StringBuilder();
            // A trailing partial line is dropped: "a,b\r\nc" keeps only "a,b".
            foreach (string line in text.Substring(0, end).Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                int comma = line.IndexOf(',');
                // "d,t,v" becomes "d t,v"; a line starting with a comma stays as it is.
                if (!SeparateDateTime && comma > 0)
                    output.Append(line.Substring(0, comma)).Append(' ').Append(line.Substring(comma + 1));
                else
                    output.Append(line);
                output.Append("\r\n");
            }
            using (var stream = new FileStream(OutputFile, FileMode.Append, FileAccess.Write, FileShare.Delete))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(output.ToString());
                stream.Write(bytes, 0, bytes.Length);
            }
            // This counts the bytes read, including any dropped partial line.
            status = string.Format("Downloaded {0} bytes", size);
        }
    }
}
