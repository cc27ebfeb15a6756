// Stand-in for the SDR, WaterMonitor and DitchMaster field devices: not a rebuilt device, only a
// plain emulation that answers SCP (Garvevex.SCP, wire design at the top of
// GarvevexSCP/src/Packet.cs) from its data folder: log.csv (the readings it logs), setup.txt (its
// setup) and lastlog.txt (the time of the last entry a real since-last download sent).
// The log goes out by YModem as SDR log entries (layout at the top of
// 002_GarvevexSDR/src/LogEntry.cs); a reading's label names its entry type (an ELogEntryTypes
// member, case ignored, e.g. "STAGE" or "Battery_Voltage"); readings with other labels are not
// logged. A reading's value NaN is an entry with no reading.
// Setup rule: a setup written with SDR_SETUP_WRITE_LENGTH is stored only when it is not empty and
// holds only printable ASCII, tabs and line ends; anything else is refused (reply false) and the
// stored setup is kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Garvevex.SCP;
using Garvevex.SDR;
using Garvevex.SerialComm;

namespace DeviceStandIn
{
    public class SdrFront
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);
        private readonly Device device;
        private readonly TcpClient client;
        private SerialPortIP port;

        public SdrFront(Device device, TcpClient client)
        {
            this.device = device;
            this.client = client;
        }

        public void Run()
        {
            port = new SerialPortIP();
            port.DetailedSettings = new SDRIPSettings();
            port.OpenFromClient(client);
            try
            {
                while (true)
                {
                    Packet request = new Packet();
                    if (request.ReadFrame(port))
                    {
                        Handle(request);
                    }
                    else if (client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0)
                    {
                        return;
                    }
                }
            }
            finally
            {
                port.CloseFromClient(client);
            }
        }

        private void Handle(Packet request)
        {
            Packet reply = new Packet(request.Opcode);
            reply.IsReply = true;
            string path = device.PathOf("setup.txt");
            switch (request.Opcode)
            {
                case EOpcodes.SDR_BEGIN_LOG_DOWNLOAD:
                    SendLog(request);
                    return;
                case EOpcodes.SDR_SETUP_WRITE_LENGTH:
                    byte[] setup = request.GetData();
                    bool valid = setup.Length > 0;
                    foreach (byte b in setup)
                    {
                        if ((b < 0x20 || b > 0x7e) && b != '\t' && b != '\r' && b != '\n')
                            valid = false;
                    }
                    if (valid)
                        File.WriteAllBytes(path, setup);
                    reply.AddBool(valid);
                    device.Print("setup write, " + setup.Length + " bytes " + (valid ? "stored" : "refused"));
                    break;
                case EOpcodes.SDR_SETUP_READ:
                    byte[] stored = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
                    reply.AddData(stored);
                    device.Print("setup read, " + stored.Length + " bytes");
                    break;
                case EOpcodes.SDR_TIME_SET:
                    DateTime time;
                    bool ok = request.GetTime(0, out time);
                    if (ok)
                        device.SetClock(time);
                    else
                        device.Print("time set refused: no time given");
                    reply.AddBool(ok);
                    break;
                default:
                    device.Print("unknown opcode " + request.Opcode);
                    break;
            }
            port.Write(reply.ToFrame());
        }

        // Answers with the baud of the transfer (the one asked for; 9600 when none) and sends the
        // span's entries by YModem. Open ends are the start or end of the log; since-last starts
        // after the last entry a real download sent. A request that is not the designed 20 bytes
        // gets an empty reply and no transfer.
        private void SendLog(Packet request)
        {
            Packet reply = new Packet(request.Opcode);
            reply.IsReply = true;
            if (request.GetData().Length != 20)
            {
                port.Write(reply.ToFrame());
                device.Print("log download refused: request of " + request.GetData().Length + " bytes, not 20");
                return;
            }
            DateTime from = DateTime.MinValue;
            DateTime to = DateTime.MaxValue;
            DateTime t;
            if (request.GetTime(0, out t))
                from = t;
            if (request.GetTime(7, out t))
                to = t;
            bool sinceLast = request.GetBool(14);
            int baud = request.GetINT32(15);
            bool real = request.GetBool(19);
            string markFile = device.PathOf("lastlog.txt");
            if (sinceLast && File.Exists(markFile))
                from = DateTime.Parse(File.ReadAllText(markFile).Trim(), Device.Invariant).AddSeconds(1);

            int skipped = 0;
            var entries = new List<Reading>();
            string binFile = device.PathOf("logdownload.bin");
            using (var writer = new BinaryWriter(File.Create(binFile)))
            {
                foreach (Reading r in device.Readings(from, to))
                {
                    ELogEntryTypes type;
                    if (Enum.TryParse(r.Label.Trim().Replace(' ', '_'), true, out type) && ((ushort)type & 0xFF) != 0)
                    {
                        writer.Write(Entry(r, type));
                        entries.Add(r);
                    }
                    else
                    {
                        skipped++;
                    }
                }
            }

            reply.AddINT32(baud == 0 ? (int)BaudRates.BPS9600 : baud);
            port.Write(reply.ToFrame());
            bool sent = new YModem(port).SendFile(binFile);
            if (sent && real && entries.Count > 0)
                File.WriteAllText(markFile, entries[entries.Count - 1].Time.ToString("s", Device.Invariant));
            device.Print("log download of " + entries.Count + " entries (" + skipped + " unknown labels) at "
                + baud + " baud " + (sent ? "sent" : "failed"));
        }

        // One 32-byte entry: seconds since 1970, type, float value (MSB first), quality, units, name.
        private static byte[] Entry(Reading r, ELogEntryTypes type)
        {
            byte[] entry = new byte[LogEntry.SizeOfLogEntry];
            uint seconds = (uint)(r.Time - Epoch).TotalSeconds;
            byte[] value = BitConverter.GetBytes((float)r.Value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(value);
            for (int i = 0; i < 4; i++)
            {
                entry[i] = (byte)(seconds >> (24 - 8 * i));
                entry[6 + i] = value[i];
            }
            entry[4] = (byte)((ushort)type >> 8);
            entry[5] = (byte)type;
            string q = r.Quality.Trim().ToUpperInvariant();
            entry[10] = q.Length > 0 ? (byte)q[0] : (byte)0;
            byte[] units = Encoding.ASCII.GetBytes(r.Units.Trim());
            Array.Copy(units, 0, entry, 11, Math.Min(units.Length, 5));
            byte[] name = Encoding.ASCII.GetBytes(r.Label.Trim());
            Array.Copy(name, 0, entry, 16, Math.Min(name.Length, 16));
            return entry;
        }
    }
}
