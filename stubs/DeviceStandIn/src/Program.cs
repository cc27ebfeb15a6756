// Stand-in for the field data loggers (see Device.cs): a console program that listens on
// 127.0.0.1 ports, one per emulated device and protocol front.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceStandIn
{
    public static class Program
    {
        /// <summary>
        /// DeviceStandIn DATAFOLDER FRONT:PORT[:PASSWORD] ...
        /// Each front serves the device of its kind (subfolder DATAFOLDER/KIND); fronts of one kind,
        /// such as "xpert" and "modbus-xpert", share that device's files and clock.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "station")
                return Station.RunFromArgs(args);
            if (args.Length < 2)
            {
                Console.WriteLine("usage: DeviceStandIn DATAFOLDER FRONT:PORT[:PASSWORD] ...");
                return 1;
            }
            var devices = new Dictionary<string, Device>();
            foreach (string arg in args)
            {
                if (arg == args[0])
                    continue;
                string[] parts = arg.Split(':');
                string kind = DeviceKind(parts[0]);
                Device device;
                if (!devices.TryGetValue(kind, out device))
                    devices[kind] = device = new Device(kind, Path.Combine(args[0], kind));
                if (parts.Length > 2)
                    device.Password = parts[2];
                Listener.Start(device, parts[0], int.Parse(parts[1]));
                Console.WriteLine("listening: " + parts[0] + " on 127.0.0.1:" + parts[1]);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// The device a front belongs to: "modbus-xpert" serves the xpert device's files.
        /// </summary>
        public static string DeviceKind(string front)
        {
            int dash = front.IndexOf('-');
            return dash < 0 ? front : front.Substring(dash + 1);
        }
    }

    /// <summary>
    /// Accepts connections on one 127.0.0.1 port and hands each to its front on its own thread.
    /// </summary>
    public class Listener
    {
        private readonly TcpListener listener;
        private readonly Device device;
        private readonly string front;

        private Listener(Device device, string front, int port)
        {
            this.device = device;
            this.front = front;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Starts serving; port 0 picks a free port (see Port).
        /// </summary>
        public static Listener Start(Device device, string front, int port)
        {
            var l = new Listener(device, front, port);
            l.listener.Start();
            lock (serving) serving[front] = l;
            new Thread(l.AcceptLoop) { IsBackground = true }.Start();
            return l;
        }

        public void Stop()
        {
            listener.Stop();
            lock (serving) if (serving.ContainsKey(front) && serving[front] == this) serving.Remove(front);
        }

        /// <summary>
        /// Started fronts by name (the last started wins), so the redirector front can hand a
        /// connection to the station it names.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Listener> serving = new System.Collections.Generic.Dictionary<string, Listener>();

        public static bool IsServing(string front)
        {
            lock (serving) return serving.ContainsKey(front);
        }

        public static void Forward(string front, TcpClient client)
        {
            Listener l;
            lock (serving) l = serving[front];
            l.Serve(client);
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    switch (front)
                    {
                        case "xpert": case "alpha": case "radar": case "bubbler": case "satlink3": new XpertConsole(device, client).Run(); break;
                        case "redirector": new Redirector(device, client).Run(); break;
                        case "modbus-xpert": case "modbus-alpha": case "modbus-sdr": new ModbusFront(device, stream).Run(); break;
                        case "satlink": new SatlinkFront(device, client).Run(); break;
                        case "sdr": case "watermonitor": case "ditchmaster": new SdrFront(device, client).Run(); break;
                        default:
                            device.Print("unknown front " + front);
                            break;
                    }
                }
                catch (Exception e)
                {
                    device.Print("connection ended: " + e.Message);
                }
            }
        }
    }
}
