// Stand-in for the field side of a redirector: not the real service, only a plain emulation of
// the login exchange designed at the top of GarvevexSerialComm/src/SerialPortIP.cs (USER, PASS,
// STATION lines, each answered OK or ERROR). The station name names a front this process serves
// (e.g. "xpert"); after OK the rest of the connection is served by that front.
using System.Net.Sockets;
using System.Text;

namespace DeviceStandIn
{
    /// <summary>
    /// Checks the user name and password against this front's device, then joins the caller to
    /// the named station.
    /// </summary>
    public class Redirector
    {
        private readonly Device device;
        private readonly TcpClient client;
        private NetworkStream stream;

        public Redirector(Device device, TcpClient client)
        {
            this.device = device;
            this.client = client;
        }

        public void Run()
        {
            stream = client.GetStream();
            stream.ReadTimeout = 30000;
            string user = Expect("USER");
            if (user == null)
                return;
            Answer("OK");
            string password = Expect("PASS");
            if (password == null)
                return;
            if (user != device.UserName || password != device.Password)
            {
                device.Print("login " + user + " refused");
                Answer("ERROR login incorrect");
                return;
            }
            Answer("OK");
            string station = Expect("STATION");
            if (station == null)
                return;
            if (!Listener.IsServing(station))
            {
                device.Print("no station " + station);
                Answer("ERROR no such station");
                return;
            }
            device.Print(user + " joined to " + station);
            Answer("OK");
            Listener.Forward(station, client);
        }

        /// <summary>
        /// Reads one CR LF line and returns what follows keyword and a space; null (after an ERROR
        /// answer) when the line is something else or the caller has gone.
        /// </summary>
        private string Expect(string keyword)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r')
                    line.Append((char)b);
            }
            if (b < 0)
                return null;
            string text = line.ToString();
            if (!text.StartsWith(keyword + " ") && text != keyword)
            {
                Answer("ERROR expected " + keyword);
                return null;
            }
            return text.Length > keyword.Length ? text.Substring(keyword.Length + 1) : "";
        }

        private void Answer(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
