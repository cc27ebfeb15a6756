using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Garvevex.SerialComm
{
    /// <summary>
    /// A SerialPort reached through a Hayes modem: Open opens the line, sends InitString (when
    /// UseInitString) and waits for OK, then dials PhoneNumber with ATDT and waits up to
    /// ConnectTimeout seconds for CONNECT. Close hangs up with the +++ escape and ATH0.
    /// </summary>
    [Serializable]
    public class Modem : SerialPort
    {
        private static readonly string[] failures = {"NO CARRIER", "BUSY", "NO DIALTONE", "NO DIAL TONE", "NO ANSWER", "ERROR"};

        private string phoneNumber = "";
        private int connectTimeout = 60;
        private string initString = "";
        private bool useInitString;

        [NonSerialized]
        private bool connected;

        public Modem()
            : base("COM1", new HandshakeNone())
        {
            DetailedSettings.ReadTotalTimeoutConstant = 10000;
        }

        public string PhoneNumber
        {
            get { return phoneNumber; }
            set { phoneNumber = value; }
        }

        /// <summary>
        /// Seconds to wait for CONNECT after dialing.
        /// </summary>
        public int ConnectTimeout
        {
            get { return connectTimeout; }
            set { connectTimeout = value; }
        }

        public string InitString
        {
            get { return initString; }
            set { initString = value; }
        }

        public bool UseInitString
        {
            get { return useInitString; }
            set { useInitString = value; }
        }

        /// <summary>
        /// Opens the line and dials; throws when the modem does not connect.
        /// </summary>
        public override void Open()
        {
            base.Open();
            connected = false;
            try
            {
                Expect("AT", 5000);
                if (useInitString && !string.IsNullOrEmpty(initString))
                    Expect(initString, 5000);
                string reply = Exchange("ATDT" + phoneNumber, new[] {"CONNECT"}, (connectTimeout > 0 ? connectTimeout : 60) * 1000);
                if (reply != "CONNECT")
                    throw new IOException("Modem did not connect: " + reply);
                connected = true;
            }
            catch
            {
                base.Close();
                throw;
            }
        }

        public override void Close()
        {
            if (connected && IsOpen)
            {
                try
                {
                    Thread.Sleep(1100);
                    Write(Encoding.ASCII.GetBytes("+++"));
                    Thread.Sleep(1100);
                    Write(Encoding.ASCII.GetBytes("ATH0\r"));
                    Thread.Sleep(500);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Modem hang-up: " + ex.Message);
                }
            }
            connected = false;
            base.Close();
        }

        private void Expect(string command, int ms)
        {
            string reply = Exchange(command, new[] {"OK"}, ms);
            if (reply != "OK")
                throw new IOException("Modem did not accept " + command + ": " + reply);
        }

        /// <summary>
        /// Sends command + CR and returns the first of wanted or of the failure replies seen
        /// within ms, or "no reply".
        /// </summary>
        private string Exchange(string command, string[] wanted, int ms)
        {
            FlushInput();
            Write(Encoding.ASCII.GetBytes(command + "\r"));
            var text = new StringBuilder();
            var buf = new byte[256];
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < ms && IsOpen)
            {
                int n = ReadAvailable(buf, 0, buf.Length, (int)(ms - clock.ElapsedMilliseconds));
                if (n <= 0)
                    continue;
                text.Append(Encoding.ASCII.GetString(buf, 0, n));
                string s = text.ToString();
                foreach (string w in wanted)
                    if (s.Contains(w))
                        return w;
                foreach (string f in failures)
                    if (s.Contains(f))
                        return f;
            }
            return "no reply";
        }
    }
}
