// Stand-in for the field device: not the logger's firmware, only a plain emulation of its
// command-line console (the Xpert, Alpha and monitor-family loggers), answering what
// Garvevex.Xpert.CommandLine and its LogDownload, FileGet, FileSend and TimeSync expect, with
// every answer computed from the device's data folder and clock.
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Garvevex.SerialComm;

namespace DeviceStandIn
{
    /// <summary>
    /// One console session. Each line the caller ends with CR is echoed with CR LF (a password as
    /// one '*' a character), then answered; an answer ends with CR LF and the prompt
    /// "\Flash Disk>". Without a password set on the device no login is asked for.
    /// Commands: GET /CSV /YMODEM /F log /S MM-dd-yyyy HH:mm:ss /E MM-dd-yyyy HH:mm:ss;
    /// YMODEM file (device sends); YMODEM (device receives); TIME hh:mm:ss; DATE MM-dd-yyyy;
    /// RECORDING ON|OFF; REBOOT.
    /// </summary>
    public class XpertConsole
    {
        private const string Prompt = "\r\n\\Flash Disk>";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly Device device;
        private readonly TcpClient client;
        private readonly SerialPortIP port = new SerialPortIP();

        public XpertConsole(Device device, TcpClient client)
        {
            this.device = device;
            this.client = client;
        }

        public void Run()
        {
            port.OpenFromClient(client);
            // one byte at a time, waiting up to 10 minutes for it
            port.SetCommTimeouts(0, 600000, 0, 10000, 0);
            bool loggedIn = string.IsNullOrEmpty(device.Password);
            string user = null;
            bool askedUser = false;
            string line;
            while ((line = ReadLine()) != null)
            {
                if (!loggedIn && user == null)
                {
                    if (line.Length > 0 || askedUser)
                    {
                        // the name typed at "Login user: "
                        Send(line + "\r\n" + "Password: ");
                        user = line;
                    }
                    else
                        Send("\r\nLogin user: ");
                    askedUser = true;
                }
                else if (!loggedIn)
                {
                    Send(new string('*', line.Length) + "\r\n");
                    loggedIn = user == device.UserName && line == device.Password;
                    device.Print("login " + user + (loggedIn ? " accepted" : " refused"));
                    user = null;
                    Send(loggedIn ? Prompt : "Login incorrect\r\nLogin user: ");
                }
                else
                {
                    Send(line + "\r\n");
                    if (!Execute(line))
                        break;
                }
            }
            port.CloseFromClient(client);
        }

        /// <summary>
        /// Runs one command; false ends the session.
        /// </summary>
        private bool Execute(string line)
        {
            string[] words = Split(line);
            string cmd = words.Length > 0 ? words[0].ToUpperInvariant() : "";
            string arg = words.Length > 1 ? words[1] : "";
            DateTime t;
            switch (cmd)
            {
                case "":
                    Send(Prompt);
                    break;
                case "GET":
                    GetLog(words);
                    break;
                case "YMODEM":
                    if (arg.Length > 0)
                        SendFile(arg);
                    else
                        ReceiveFile();
                    break;
                case "TIME":
                    if (DateTime.TryParseExact(arg, "H:m:s", Inv, DateTimeStyles.None, out t))
                    {
                        device.SetClock(device.Now.Date + t.TimeOfDay);
                        Send(Prompt);
                    }
                    else
                        Send("Invalid time" + Prompt);
                    break;
                case "DATE":
                    if (DateTime.TryParseExact(arg, "M-d-yyyy", Inv, DateTimeStyles.None, out t))
                    {
                        device.SetClock(t.Date + device.Now.TimeOfDay);
                        Send(Prompt);
                    }
                    else
                        Send("Invalid date" + Prompt);
                    break;
                case "RECORDING":
                    if (arg.ToUpperInvariant() == "ON")
                        device.Recording = true;
                    else if (arg.ToUpperInvariant() == "OFF")
                        device.Recording = false;
                    device.Print("recording " + (device.Recording ? "on" : "off"));
                    Send("Recording is " + (device.Recording ? "ON" : "OFF") + Prompt);
                    break;
                case "REBOOT":
                    device.Reboots++;
                    device.Print("reboot");
                    Send("Rebooting...\r\n");
                    return false;
                default:
                    device.Print("unknown command " + line);
                    Send("Unknown command" + Prompt);
                    break;
            }
            return true;
        }

        /// <summary>
        /// GET /CSV /YMODEM /F log /S start /E end: the log lines in [start, end], CR LF ended,
        /// sent by YModem after "(press ESC to abort)"; none gives the prompt at once.
        /// </summary>
        private void GetLog(string[] words)
        {
            string log = "log";
            DateTime from = DateTime.MinValue, to = DateTime.MaxValue;
            for (int i = 1; i < words.Length; i++)
            {
                string w = words[i].ToUpperInvariant();
                if (w == "/F" && i + 1 < words.Length)
                    log = words[++i];
                else if ((w == "/S" || w == "/E") && i + 2 < words.Length)
                {
                    DateTime d = DateTime.ParseExact(words[i + 1] + " " + words[i + 2], "MM-dd-yyyy HH:mm:ss", Inv);
                    if (w == "/S")
                        from = d;
                    else
                        to = d;
                    i += 2;
                }
            }
            var lines = device.LogLines(from, to);
            device.Print("GET " + log + " " + from.ToString("s", Inv) + " to " + to.ToString("s", Inv) + ": " + lines.Count + " lines");
            if (lines.Count == 0)
            {
                Send(Prompt);
                return;
            }
            var text = new StringBuilder();
            foreach (string l in lines)
                text.Append(l).Append("\r\n");
            string dir = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, Path.GetFileNameWithoutExtension(log.Replace('\\', '/')) + ".csv");
            File.WriteAllText(file, text.ToString(), Encoding.ASCII);
            Send("(press ESC to abort)\r\n");
            var ymodem = new YModem(port);
            bool ok = ymodem.SendFile(file);
            Send(Prompt);
            if (!ok)
                device.Print("GET send failed: " + ymodem.GetYModemError(ymodem.GetYModemErrorCode()));
            Directory.Delete(dir, true);
        }

        private void SendFile(string name)
        {
            string path = device.PathOf(name);
            if (!File.Exists(path))
            {
                device.Print("YMODEM " + name + ": no such file");
                Send("No files to send" + Prompt);
                return;
            }
            Send("Ready to send\r\n");
            var ymodem = new YModem(port);
            bool ok = ymodem.SendFile(path);
            Send(Prompt);
            device.Print("YMODEM send " + Path.GetFileName(path) + (ok ? ": sent" : ": " + ymodem.GetYModemError(ymodem.GetYModemErrorCode())));
        }

        private void ReceiveFile()
        {
            Send("Ready to receive\r\n");
            string temp = Path.Combine(device.Folder, "ymodem-" + Guid.NewGuid().ToString("N") + ".part");
            var ymodem = new YModem(port);
            bool ok = ymodem.ReceiveFile(temp);
            Send(Prompt);
            if (ok && ymodem.FileName.Length > 0)
            {
                string path = device.PathOf(ymodem.FileName);
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(temp, path);
                device.Print("YMODEM received " + Path.GetFileName(path) + ", " + new FileInfo(path).Length + " bytes");
            }
            else
            {
                File.Delete(temp);
                device.Print("YMODEM receive failed: " + ymodem.GetYModemError(ymodem.GetYModemErrorCode()));
            }
        }

        /// <summary>
        /// A line up to CR (LF dropped); null when the caller has gone.
        /// </summary>
        private string ReadLine()
        {
            var line = new StringBuilder();
            var one = new byte[1];
            while (true)
            {
                if (port.Read(one) == 0)
                    return null;
                if (one[0] == '\r')
                    return line.ToString();
                if (one[0] != '\n')
                    line.Append((char)one[0]);
            }
        }

        /// <summary>
        /// Words split at spaces; a word in double quotes keeps its spaces and loses the quotes.
        /// </summary>
        private static string[] Split(string line)
        {
            var words = new System.Collections.Generic.List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (c == ' ' && !quoted)
                {
                    if (any)
                        words.Add(word.ToString());
                    word.Length = 0;
                    any = false;
                }
                else
                {
                    word.Append(c);
                    any = true;
                }
            }
            if (any)
                words.Add(word.ToString());
            return words.ToArray();
        }

        private void Send(string text)
        {
            port.Write(Encoding.ASCII.GetBytes(text));
        }
    }
}
