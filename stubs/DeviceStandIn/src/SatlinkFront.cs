// Stand-in for the Satlink field device: not a rebuilt device, only a plain emulation that answers
// SCP (Garvevex.SCP, wire design at the top of GarvevexSCP/src/Packet.cs) from its data folder:
// log.csv (the readings it logs), setup.txt (its setup) and lastlog.txt (the time of the last
// entry a since-last transfer sent). ScpFront, the SCP serve loop and answers the SCP fronts
// share, is here too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Garvevex.SCP;
using Garvevex.SerialComm;

namespace DeviceStandIn
{
    /// <summary>
    /// What the SCP fronts share: the serve loop over a SerialPortIP with the device's SCP
    /// settings, and the pieces their answers have in common.
    /// </summary>
    public abstract class ScpFront
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);
        protected readonly Device device;
        private readonly TcpClient client;
        private readonly SCPPortSettings settings;
        protected SerialPortIP port;

        protected ScpFront(Device device, TcpClient client, SCPPortSettings settings)
        {
            this.device = device;
            this.client = client;
            this.settings = settings;
        }

        public void Run()
        {
            port = new SerialPortIP();
            port.DetailedSettings = settings;
            port.OpenFromClient(client);
            try
            {
                while (true)
                {
                    Packet request = new Packet();
                    if (request.ReadFrame(port))
                    {
                        Packet reply = new Packet(request.Opcode);
                        reply.IsReply = true;
                        if (Handle(request, reply))
                            port.Write(reply.ToFrame());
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

        /// <summary>
        /// Answers request in reply; false when the answer has been sent already.
        /// </summary>
        protected abstract bool Handle(Packet request, Packet reply);

        /// <summary>
        /// Sets the clock to the time at 0 of the request; the reply says whether one was given.
        /// </summary>
        protected void SetTime(Packet request, Packet reply)
        {
            DateTime time;
            bool valid = request.GetTime(0, out time);
            if (valid)
                device.SetClock(time);
            else
                device.Print("time set refused: no time given");
            reply.AddBool(valid);
        }

        /// <summary>
        /// Adds the stored setup (none: empty) to the reply.
        /// </summary>
        protected void ReadSetup(Packet reply, string what)
        {
            string path = device.PathOf("setup.txt");
            byte[] setup = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            reply.AddData(setup);
            device.Print(what + ", " + setup.Length + " bytes");
        }

        /// <summary>
        /// The span of a log request: its times at 0 and 7, an open end being the start or end of
        /// the log; since-last starts after the entry lastlog.txt names.
        /// </summary>
        protected void Span(Packet request, bool sinceLast, out DateTime from, out DateTime to)
        {
            DateTime t;
            from = request.GetTime(0, out t) ? t : DateTime.MinValue;
            to = request.GetTime(7, out t) ? t : DateTime.MaxValue;
            string markFile = device.PathOf("lastlog.txt");
            if (sinceLast && File.Exists(markFile))
                from = DateTime.Parse(File.ReadAllText(markFile).Trim(), Device.Invariant).AddSeconds(1);
        }

        /// <summary>
        /// Sends the reply, then binFile by YModem; when it went and mark is set, lastlog.txt keeps
        /// the time of the last of the readings sent. True when it went.
        /// </summary>
        protected bool SendByYModem(Packet reply, string binFile, List<Reading> sent, bool mark)
        {
            port.Write(reply.ToFrame());
            bool ok = new YModem(port).SendFile(binFile);
            if (ok && mark && sent.Count > 0)
                File.WriteAllText(device.PathOf("lastlog.txt"), sent[sent.Count - 1].Time.ToString("s", Device.Invariant));
            return ok;
        }

        /// <summary>
        /// A log entry of size bytes led by the reading's time in seconds since 1970, with its
        /// value as a float at valueAt, both MSB first.
        /// </summary>
        protected static byte[] NewEntry(int size, Reading r, int valueAt)
        {
            byte[] entry = new byte[size];
            uint seconds = (uint)(r.Time - Epoch).TotalSeconds;
            byte[] value = BitConverter.GetBytes((float)r.Value);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(value);
            for (int i = 0; i < 4; i++)
            {
                entry[i] = (byte)(seconds >> (24 - 8 * i));
                entry[valueAt + i] = value[i];
            }
            return entry;
        }
    }

    public class SatlinkFront : ScpFront
    {
        private bool loggedIn;

        public SatlinkFront(Device device, TcpClient client) : base(device, client, new SatlinkIPSettings())
        {
        }

        protected override bool Handle(Packet request, Packet reply)
        {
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
                    SendLog(request, reply);
                    return false;
                case EOpcodes.SatlinkTimeSet:
                    SetTime(request, reply);
                    break;
                case EOpcodes.SatlinkSetupGet:
                    ReadSetup(reply, "setup get");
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
            return true;
        }

        // Answers a log transfer request and, when accepted, sends the span's entries by YModem.
        private void SendLog(Packet request, Packet reply)
        {
            if (device.Password != "" && !loggedIn)
            {
                reply.AddBool(false);
                port.Write(reply.ToFrame());
                device.Print("log transfer refused: not logged in");
                return;
            }

            DateTime from, to;
            Span(request, request.GetBool(14), out from, out to);
            List<Reading> readings = device.Readings(from, to);

            string binFile = device.PathOf("logtransfer.bin");
            using (var writer = new BinaryWriter(File.Create(binFile)))
            {
                foreach (Reading r in readings)
                    writer.Write(Entry(r));
            }

            reply.AddBool(true);
            bool sent = SendByYModem(reply, binFile, readings, true);
            device.Print("log transfer of " + readings.Count + " entries " + (sent ? "sent" : "failed"));
        }

        // One 16-byte log entry: seconds since 1970, float value (both MSB first), label, quality.
        private static byte[] Entry(Reading r)
        {
            byte[] entry = NewEntry(16, r, 4);
            byte[] label = System.Text.Encoding.ASCII.GetBytes(r.Label);
            Array.Copy(label, 0, entry, 8, Math.Min(label.Length, 7));
            // Quality "G"/"Good" is good, "B"/"Bad" bad, anything else undefined.
            string q = r.Quality.Trim().ToUpperInvariant();
            entry[15] = (byte)(q.StartsWith("G") ? 1 : q.StartsWith("B") ? 2 : 0);
            return entry;
        }
    }
}
