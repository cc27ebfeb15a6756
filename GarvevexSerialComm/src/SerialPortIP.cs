// Redirector login (the wire exchange of redirector mode; no other code shows it, so it is
// designed here once and the device stand-in follows it):
//   A redirector is a TCP server that joins a caller to a named station. After connecting, the
//   caller sends three lines of ASCII text, each ended by CR LF, and waits for the answer to each
//   before sending the next:
//     USER <user name>      answered  OK            or  ERROR <reason>
//     PASS <password>       answered  OK            or  ERROR <reason>
//     STATION <name>        answered  OK            or  ERROR <reason>
//   An answer is one line ended by CR LF. After the OK to STATION the connection carries the
//   station's bytes both ways, unchanged, until either side closes it. An ERROR, a closed
//   connection or no answer within Timeout seconds fails Open.
//   The redirector is at IPAddress:IPPort, or, when the registry value
//   HKCU\Software\AutoPoll CustomRedirectorAddressAndPort (DWORD) is 1, at
//   CustomRedirectorAddress (REG_SZ) : CustomRedirectorPort (DWORD).
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;

namespace Garvevex.SerialComm
{
    /// <summary>
    /// A SerialPort carried by TCP: an outbound connection to IPAddress:IPPort (Timeout seconds to
    /// connect and, by default, to wait for a reply), a redirector login (see the top of this file),
    /// or an accepted client bound by OpenFromClient.
    /// </summary>
    [Serializable]
    public class SerialPortIP : SerialPort
    {
        private string ipAddress = "0.0.0.0";
        private int ipPort;
        private int timeout = 30;
        private string redirUserName = "";
        private string redirPassword = "";
        private string redirStationName = "";
        private bool useRedirector;

        [NonSerialized]
        private Socket socket;

        [NonSerialized]
        private bool ownSocket;

        public SerialPortIP()
        {
            Timeout = 30;
        }

        public SerialPortIP(string ipAddress, int ipPort, int timeout, string redirUser, string redirPassword)
        {
            this.ipAddress = ipAddress;
            this.ipPort = ipPort;
            Timeout = timeout;
            redirUserName = redirUser ?? "";
            this.redirPassword = redirPassword ?? "";
        }

        public string IPAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }

        public int IPPort
        {
            get { return ipPort; }
            set { ipPort = value; }
        }

        /// <summary>
        /// Seconds allowed to connect and to answer; setting it also sets
        /// DetailedSettings.ReadTotalTimeoutConstant, the console's reply wait.
        /// </summary>
        public int Timeout
        {
            get { return timeout; }
            set
            {
                timeout = value;
                if (value > 0)
                    DetailedSettings.ReadTotalTimeoutConstant = (uint)value * 1000;
            }
        }

        public string RedirUserName
        {
            get { return redirUserName; }
            set { redirUserName = value; }
        }

        public string RedirPassword
        {
            get { return redirPassword; }
            set { redirPassword = value; }
        }

        public string RedirStationName
        {
            get { return redirStationName; }
            set { redirStationName = value; }
        }

        public bool UseRedirector
        {
            get { return useRedirector; }
            set { useRedirector = value; }
        }

        public override bool IsOpen
        {
            get { return socket != null && socket.Connected; }
        }

        /// <summary>
        /// Connects (and logs in to the redirector in redirector mode); throws on failure.
        /// </summary>
        public override void Open()
        {
            if (socket != null)
                Close();
            readInterrupted = false;

            string host = ipAddress;
            int port = ipPort;
            if (useRedirector && GetRegistryInt("CustomRedirectorAddressAndPort", 0) == 1)
            {
                host = GetRegistryString("CustomRedirectorAddress", host);
                port = GetRegistryInt("CustomRedirectorPort", port);
            }

            int ms = timeout > 0 ? timeout * 1000 : 30000;
            var client = new TcpClient();
            IAsyncResult ar = client.BeginConnect(host, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(ms, false))
            {
                client.Close();
                throw new IOException("Timed out connecting to " + host + ":" + port);
            }
            client.EndConnect(ar);
            client.NoDelay = true;
            socket = client.Client;
            ownSocket = true;

            if (useRedirector)
            {
                try
                {
                    RedirectorStep("USER " + redirUserName, ms);
                    RedirectorStep("PASS " + redirPassword, ms);
                    RedirectorStep("STATION " + redirStationName, ms);
                }
                catch
                {
                    Close();
                    throw;
                }
            }
        }

        public override void Close()
        {
            if (socket != null && ownSocket)
            {
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                {
                }
                socket.Close();
            }
            socket = null;
        }

        /// <summary>
        /// Binds the port to an accepted connection; Read and Write then use it.
        /// </summary>
        public void OpenFromClient(TcpClient client)
        {
            readInterrupted = false;
            socket = client.Client;
            ownSocket = false;
        }

        /// <summary>
        /// Detaches the port from the accepted connection; the caller still owns the client.
        /// </summary>
        public void CloseFromClient(TcpClient client)
        {
            if (client == null || socket == client.Client)
                socket = null;
        }

        /// <summary>
        /// From another thread: true makes a blocked or later Read return 0 until Open or
        /// OpenFromClient.
        /// </summary>
        public void InterruptRead(bool interrupt)
        {
            readInterrupted = interrupt;
        }

        public override void Write(byte[] buf)
        {
            Socket s = socket;
            if (s == null)
                throw new InvalidOperationException("Port not open");
            long t = DetailedSettings.WriteTotalTimeoutConstant + (long)DetailedSettings.WriteTotalTimeoutMultiplier * buf.Length;
            s.SendTimeout = t > 0 ? (int)Math.Min(t, int.MaxValue) : 0;
            s.Send(buf);
        }

        public override void FlushInput()
        {
            Socket s = socket;
            if (s == null)
                return;
            var junk = new byte[1024];
            while (s.Available > 0)
                s.Receive(junk, Math.Min(junk.Length, s.Available), SocketFlags.None);
        }

        public override bool KeyPressed()
        {
            Socket s = socket;
            return s != null && s.Available > 0;
        }

        public override void UpdateCommTimeouts()
        {
        }

        protected override int ReadSome(byte[] buf, int offset, int count, int waitMs)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!readInterrupted)
            {
                Socket s = socket;
                if (s == null)
                    return 0;
                long left = waitMs < 0 ? 50 : waitMs - clock.ElapsedMilliseconds;
                if (left < 0)
                    left = 0;
                try
                {
                    if (s.Poll((int)Math.Min(left, 50) * 1000, SelectMode.SelectRead))
                        return s.Receive(buf, offset, count, SocketFlags.None); // 0: closed
                }
                catch (SocketException)
                {
                    return 0;
                }
                catch (ObjectDisposedException)
                {
                    return 0;
                }
                if (waitMs >= 0 && clock.ElapsedMilliseconds >= waitMs)
                    break;
            }
            return 0;
        }

        private void RedirectorStep(string line, int ms)
        {
            Write(Encoding.ASCII.GetBytes(line + "\r\n"));
            var reply = new StringBuilder();
            var one = new byte[1];
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                long left = ms - clock.ElapsedMilliseconds;
                if (left <= 0 || ReadSome(one, 0, 1, (int)left) == 0)
                    throw new IOException("No answer from redirector");
                if (one[0] == '\n')
                    break;
                if (one[0] != '\r')
                    reply.Append((char)one[0]);
            }
            string answer = reply.ToString();
            if (answer != "OK")
                throw new IOException("Redirector refused " + line.Split(' ')[0] + ": " + answer);
        }

        private static object GetRegistryValue(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\AutoPoll"))
                return key == null ? null : key.GetValue(name);
        }

        private static int GetRegistryInt(string name, int def)
        {
            object v = GetRegistryValue(name);
            return v is int ? (int)v : def;
        }

        private static string GetRegistryString(string name, string def)
        {
            object v = GetRegistryValue(name);
            return v is string && ((string)v).Length > 0 ? (string)v : def;
        }
    }
}
