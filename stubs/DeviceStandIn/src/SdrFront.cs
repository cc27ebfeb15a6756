// Stand-in for the SDR, WaterMonitor and DitchMaster field devices: not a rebuilt device, only a
// plain emulation that answers SCP (Garvevex.SCP, wire design at the top of
// GarvevexSCP/src/Packet.cs) from its data folder: log.csv (the readings it logs), setup.txt (its
// setup) and lastlog.txt (the time of the last entry a real since-last download sent).
// The log goes out by YModem as SDR log entries (layout at the top of
// GarvevexSDR/src/LogEntry.cs); a reading's label names its entry type (an ELogEntryTypes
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
    public class SdrFront : ScpFront
    {
        public SdrFront(Device device, TcpClient client) : base(device, client, new SDRIPSettings())
        {
        }

        protected override bool Handle(Packet request, Packet reply)
        {
            switch (request.Opcode)
            {
                case EOpcodes.SDR_BEGIN_LOG_DOWNLOAD:
                    SendLog(request, reply);
                    return false;
                case EOpcodes.SDR_SETUP_WRITE_LENGTH:
                    byte[] setup = request.GetData();
                    bool valid = setup.Length > 0;
                    foreach (byte b in setup)
                    {
                        if ((b < 0x20 || b > 0x7e) && b != '\t' && b != '\r' && b != '\n')
                            valid = false;
                    }
                    if (valid)
                        File.WriteAllBytes(device.PathOf("setup.txt"), setup);
                    reply.AddBool(valid);
                    device.Print("setup write, " + setup.Length + " bytes " + (valid ? "stored" : "refused"));
                    break;
                case EOpcodes.SDR_SETUP_READ:
                    ReadSetup(reply, "setup read");
                    break;
                case EOpcodes.SDR_TIME_SET:
                    SetTime(request, reply);
                    break;
                default:
                    device.Print("unknown opcode " + request.Opcode);
                    break;
            }
            return true;
        }

        // Answers with the baud of the transfer (the one asked for; 9600 when none) and sends the
        // span's entries by YModem. Open ends are the start or end of the log; since-last starts
        // after the last entry a real download sent. A request that is not the designed 20 bytes
        // gets an empty reply and no transfer.
        private void SendLog(Packet request, Packet reply)
        {
            if (request.GetData().Length != 20)
            {
                port.Write(reply.ToFrame());
                device.Print("log download refused: request of " + request.GetData().Length + " bytes, not 20");
                return;
            }
            DateTime from, to;
            Span(request, request.GetBool(14), out from, out to);
            int baud = request.GetINT32(15);
            bool real = request.GetBool(19);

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
            bool sent = SendByYModem(reply, binFile, entries, real);
            device.Print("log download of " + entries.Count + " entries (" + skipped + " unknown labels) at "
                + baud + " baud " + (sent ? "sent" : "failed"));
        }

        // One 32-byte entry: seconds since 1970, type, float value (MSB first), quality, units, name.
        private static byte[] Entry(Reading r, ELogEntryTypes type)
        {
            byte[] entry = NewEntry(LogEntry.SizeOfLogEntry, r, 6);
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
