// Stand-in for a field station (not a rebuilt device): like a station reporting in, it connects to
// AutoPoll's capture port and sends either raw data (optionally led by the Telnet IAC WILL ECHO
// bytes FF FB 03 a web redirector sends) or one ST0 report, then answers the server's "!" commands.
//
// The ST0 report follows the frame AutoPoll's ST0 reads (AutoPoll/src/ST0.cs):
//   [session '0'|'1'][' '][station name][CR][report type][CR][data][ETX][CRC: 3 chars]
// The CRC is Garvevex.SCP.CRC16 started at 0 over every byte up to and including ETX, then over
// the server password's characters; it is sent as 3 pseudobinary characters, 6 bits each, high
// bits first, a 6-bit value v sent as '@' + v, except 63 sent as '?'.
// Each command arrives as a line ending in CR; each reply is text followed by ETX, sent in one
// write. "!login=USER,PWD" gets "Password Disabled" when the station has no password, "Logged In"
// when both match, else "Login Failed"; before a login other commands get "Not Logged In".
// Commands (case ignored): !TIME gives the station clock, !LAST the newest line of its log.csv,
// !NAME its name; others get "Unknown command". An empty line (the server's acknowledgement of a
// session type '1' report) gets no reply.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Garvevex.SCP;

namespace DeviceStandIn
{
    /// <summary>
    /// A station connecting in to a capture listener.
    /// </summary>
    public class Station
    {
        public const byte ETX = 0x03;

        private readonly Device device;
        private bool loggedIn;

        public Station(Device device, string name)
        {
            this.device = device;
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Raw capture data, led by FF FB 03 when iac is set.
        /// </summary>
        public static byte[] Raw(byte[] data, bool iac)
        {
            var msg = new List<byte>();
            if (iac)
                msg.AddRange(new byte[] { 0xFF, 0xFB, 0x03 });
            msg.AddRange(data);
            return msg.ToArray();
        }

        /// <summary>
        /// One ST0 report; wrongCrc sends the CRC plus one.
        /// </summary>
        public static byte[] Report(char session, string name, char reportType, byte[] data, string serverPassword, bool wrongCrc)
        {
            var msg = new List<byte>();
            msg.AddRange(Encoding.ASCII.GetBytes(session + " " + name + "\r" + reportType + "\r"));
            msg.AddRange(data);
            msg.Add(ETX);
            ushort crc = 0;
            foreach (byte b in msg)
                CRC16.CRCByte(ref crc, b);
            foreach (char c in serverPassword)
                CRC16.CRCByte(ref crc, (byte)c);
            if (wrongCrc)
                crc++;
            for (int shift = 12; shift >= 0; shift -= 6)
            {
                int v = (crc >> shift) & 0x3f;
                msg.Add(v == 63 ? (byte)'?' : (byte)('@' + v));
            }
            return msg.ToArray();
        }

        /// <summary>
        /// Connects to host:port, sends message, then answers each command line until the server
        /// closes the link or nothing arrives for timeoutMs. With endAfterSend the sending side is
        /// shut after the message (a raw capture ends when the station closes). Returns all the
        /// server sent, as ASCII.
        /// </summary>
        public string Run(string host, int port, byte[] message, bool endAfterSend, int timeoutMs)
        {
            var received = new StringBuilder();
            loggedIn = false;
            using (var client = new TcpClient(host, port))
            {
                client.ReceiveTimeout = timeoutMs;
                NetworkStream stream = client.GetStream();
                stream.Write(message, 0, message.Length);
                device.Print(Name + " sent " + message.Length + " bytes");
                if (endAfterSend)
                    client.Client.Shutdown(SocketShutdown.Send);
                var line = new StringBuilder();
                var buf = new byte[1024];
                try
                {
                    int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        string text = Encoding.ASCII.GetString(buf, 0, n);
                        received.Append(text);
                        foreach (char c in text)
                        {
                            if (c != '\r')
                            {
                                if (c != '\n')
                                    line.Append(c);
                                continue;
                            }
                            string reply = Answer(line.ToString());
                            line.Length = 0;
                            if (reply == null)
                                continue;
                            byte[] r = Encoding.ASCII.GetBytes(reply + (char)ETX);
                            stream.Write(r, 0, r.Length);
                        }
                    }
                }
                catch (IOException)
                {
                    // No reply within timeoutMs, or the server reset the link.
                }
            }
            device.Print(Name + " disconnected");
            return received.ToString();
        }

        /// <summary>
        /// The reply to one command line, without its ETX; null for no reply.
        /// </summary>
        public string Answer(string cmd)
        {
            if (cmd.Length == 0)
            {
                device.Print(Name + " acknowledged");
                return null;
            }
            device.Print(Name + " command " + (cmd.StartsWith("!login=", StringComparison.OrdinalIgnoreCase) ? "!login" : cmd));
            if (cmd.StartsWith("!login=", StringComparison.OrdinalIgnoreCase))
            {
                string[] up = cmd.Substring(7).Split(new[] { ',' }, 2);
                if (device.Password.Length == 0)
                    loggedIn = true;
                else
                    loggedIn = up.Length == 2 && up[0] == device.UserName && up[1] == device.Password;
                if (device.Password.Length == 0)
                    return "Password Disabled";
                return loggedIn ? "Logged In" : "Login Failed";
            }
            if (!loggedIn)
                return "Not Logged In";
            switch (cmd.ToUpperInvariant())
            {
                case "!TIME":
                    return device.Now.ToString("yyyy/MM/dd HH:mm:ss", Device.Invariant);
                case "!LAST":
                    List<string> lines = device.LogLines(DateTime.MinValue, DateTime.MaxValue);
                    return lines.Count > 0 ? lines[lines.Count - 1] : "No data";
                case "!NAME":
                    return Name;
                default:
                    return "Unknown command " + cmd;
            }
        }

        /// <summary>
        /// DeviceStandIn station HOST:PORT raw DATA [iac] [folder=DIR]
        /// DeviceStandIn station HOST:PORT st0 SESSION NAME REPORT DATA SERVERPASSWORD [badcrc] [user=U] [password=P] [folder=DIR]
        /// DATA is the text itself, or @FILE for a file's bytes.
        /// </summary>
        public static int RunFromArgs(string[] args)
        {
            var opts = new Dictionary<string, string>();
            var pos = new List<string>();
            foreach (string a in args)
            {
                int eq = a.IndexOf('=');
                if (eq > 0 && (a.StartsWith("user=") || a.StartsWith("password=") || a.StartsWith("folder=")))
                    opts[a.Substring(0, eq)] = a.Substring(eq + 1);
                else
                    pos.Add(a);
            }
            bool raw = pos.Count >= 4 && pos[2] == "raw";
            bool st0 = pos.Count >= 8 && pos[2] == "st0";
            if (!raw && !st0)
            {
                Console.WriteLine("usage: DeviceStandIn station HOST:PORT raw DATA [iac] [folder=DIR]");
                Console.WriteLine("       DeviceStandIn station HOST:PORT st0 SESSION NAME REPORT DATA SERVERPASSWORD [badcrc] [user=U] [password=P] [folder=DIR]");
                Console.WriteLine("       DATA is the text itself, or @FILE for a file's bytes");
                return 1;
            }
            string folder;
            if (!opts.TryGetValue("folder", out folder))
                folder = ".";
            var device = new Device("station", folder);
            string value;
            if (opts.TryGetValue("user", out value))
                device.UserName = value;
            if (opts.TryGetValue("password", out value))
                device.Password = value;
            string[] hp = pos[1].Split(':');
            string data = raw ? pos[3] : pos[6];
            byte[] bytes = data.StartsWith("@") ? File.ReadAllBytes(data.Substring(1)) : Encoding.ASCII.GetBytes(data);
            var station = new Station(device, raw ? "station" : pos[4]);
            byte[] message = raw ? Raw(bytes, pos.Contains("iac"))
                : Report(pos[3][0], pos[4], pos[5][0], bytes, pos[7], pos.Contains("badcrc"));
            Console.Write(station.Run(hp[0], int.Parse(hp[1]), message, raw, 30000));
            Console.WriteLine();
            return 0;
        }
    }
}
