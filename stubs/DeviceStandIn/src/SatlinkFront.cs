// Stand-in for the Satlink field device: not a rebuilt device, only a plain emulation that answers
// SCP (Garvevex.SCP, wire design at the top of GarvevexSCP/src/Packet.cs) from its data folder:
// log.csv (the readings it logs), setup.txt (its setup) and lastlog.txt (the time of the last
// entry a since-last transfer sent).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Garvevex.SCP;
using Garvevex.SerialComm;

namespace DeviceStandIn
{
    public class SatlinkFront
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);
        private readonly Device device;
        private readonly TcpClient client;
        private SerialPortIP port;
        private bool loggedIn;

        public SatlinkFront(Device device, TcpClient client)
        {
            this.device = device;
            this.client = client;
        }

        public void Run()
        {
            port = new SerialPortIP();
            port.DetailedSettings = new SatlinkIPSettings();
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
            string path;
            DateTime time;
            switch (request.Opcode)
            {
                case EOpcodes.LogIn:
                    loggedIn = device.Password == "" || request.GetString(0) == device.Password;
                    if (loggedIn)
                        reply.AddINT8(1);
                    device.Print(loggedIn ? "login granted" : "login refused");
                    break;
                case EOpcodes.SatlinkLogTransferModeSet:
                    int baud = request.GetINT32(0);
                    reply.AddINT32(baud == 0 ? (int)BaudRates.BPS9600 : baud);
                    device.Print("log transfer baud " + baud);
                    break;
                case EOpcodes.SatlinkLogTransferStart:
                    SendLog(request);
                    return;
                case EOpcodes.SatlinkTimeSet:
                    bool valid = request.GetTime(0, out time);
                    if (valid)
                        device.SetClock(time);
                    else
                        device.Print("time set refused: no time given");
                    reply.AddBool(valid);
                    break;
                case EOpcodes.SatlinkSetupGet:
                    path = device.PathOf("setup.txt");
                    byte[] setup = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
                    reply.AddData(setup);
                    device.Print("setup get, " + setup.Length + " bytes");
                    break;
                case EOpcodes.SatlinkSetupPut:
                    File.WriteAllBytes(device.PathOf("setup.txt"), request.GetData());
                    reply.AddBool(true);
                    device.Print("setup put, " + request.GetData().Length + " bytes");
                    break;
                case EOpcodes.ServiceModeSet:
                    reply.AddBool(device.Recording);
                    device.Print(device.Recording ? "in service mode" : "in monitor mode");
                    break;
                case EOpcodes.MonitorModeSet:
                    device.Recording = false;
                    reply.AddBool(true);
                    device.Print("monitor mode set");
                    break;
                case EOpcodes.Restart:
                    device.Reboots++;
                    device.Recording = true;
                    device.Print("restarted");
                    break;
                default:
                    device.Print("unknown opcode " + request.Opcode);
                    break;
            }
            port.Write(reply.ToFrame());
        }

        // Answers a log transfer request and, when accepted, sends the span's entries by YModem.
        private void SendLog(Packet request)
        {
            Packet reply = new Packet(request.Opcode);
            reply.IsReply = true;
            if (device.Password != "" && !loggedIn)
            {
                reply.AddBool(false);
                port.Write(reply.ToFrame());
                device.Print("log transfer refused: not logged in");
                return;
            }

            DateTime from = DateTime.MinValue;
            DateTime to = DateTime.MaxValue;
            DateTime t;
            string markFile = device.PathOf("lastlog.txt");
            bool sinceLast = request.GetBool(14);
            if (request.GetTime(0, out t))
                from = t;
            if (request.GetTime(7, out t))
                to = t;
            if (sinceLast && File.Exists(markFile))
                from = DateTime.Parse(File.ReadAllText(markFile).Trim(), Device.Invariant).AddSeconds(1);
            List<Reading> readings = device.Readings(from, to);

            string binFile = device.PathOf("logtransfer.bin");
            using (var writer = new BinaryWriter(File.Create(binFile)))
            {
                foreach (Reading r in readings)
                    writer.Write(Entry(r));
            }

            reply.AddBool(true);
            port.Write(reply.ToFrame());
            bool sent = new YModem(port).SendFile(binFile);
            if (sent && readings.Count > 0)
                File.WriteAllText(markFile, readings[readings.Count - 1].Time.ToString("s", Device.Invariant));
            device.Print("log transfer of " + readings.Count + " entries " + (sent ? "sent" : "failed"));
        }

        // One 16-byte log entry: seconds since 1970, float value (both MSB first), label, quality.
        private static byte[] Entry(Reading r)
        {
            byte[] entry = new byte[16];
            uint seconds = (uint)(r.Time - Epoch).TotalSeconds;
            byte[] value = BitConverter.GetBytes((float)r.Value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(value);
            for (int i = 0; i < 4; i++)
            {
                entry[i] = (byte)(seconds >> (24 - 8 * i));
                entry[4 + i] = value[i];
            }
            byte[] label = System.Text.Encoding.ASCII.GetBytes(r.Label);
            Array.Copy(label, 0, entry, 8, Math.Min(label.Length, 7));
            // Quality "G"/"Good" is good, "B"/"Bad" bad, anything else undefined.
            string q = r.Quality.Trim().ToUpperInvariant();
            entry[15] = (byte)(q.StartsWith("G") ? 1 : q.StartsWith("B") ? 2 : 0);
            return entry;
        }
    }
}
