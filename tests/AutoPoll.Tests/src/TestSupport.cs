using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using DeviceStandIn;
using Garvevex.SerialComm;
using Xunit;

namespace AutoPoll.Tests
{
    /// <summary>
    /// A test class with its own temp folder, dir, deleted on Dispose, and at most one stand-in
    /// listener, stopped on Dispose.
    /// </summary>
    public abstract class TempDirTests : IDisposable
    {
        protected readonly string dir;
        protected Listener listener;

        protected TempDirTests()
        {
            dir = Path.Combine(Path.GetTempPath(), GetType().Name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Starts the stand-in device kind in dir/kind, logging the given log.csv lines, served by
        /// front on a free port.
        /// </summary>
        protected Device StartStandIn(string kind, string front, params string[] log)
        {
            var device = new Device(kind, Path.Combine(dir, kind));
            File.WriteAllLines(device.PathOf("log.csv"), log);
            listener = Listener.Start(device, front, 0);
            return device;
        }

        public virtual void Dispose()
        {
            if (listener != null)
                listener.Stop();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Setup the test classes share: tasks made as the program makes them and
    /// pointed at a stand-in, bounded runs and waits.
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>
        /// A line of the stand-in's log.csv: time, label, value, units ft, quality.
        /// </summary>
        public static string Row(DateTime t, string label, string value, string quality = "G")
        {
            return Stamp(t) + "," + label + "," + value + ",ft," + quality;
        }

        /// <summary>
        /// A time as the stand-in's log.csv and the CSV outputs write it: MM/dd/yyyy,HH:mm:ss.
        /// </summary>
        public static string Stamp(DateTime t)
        {
            return t.ToString("MM/dd/yyyy,HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The task of a new schedule entry named name, over TCP/IP to 127.0.0.1:port: made while
        /// the Options' IP defaults (which a new task takes) say so, then the Options are put back.
        /// </summary>
        public static T NewTask<T>(int port, string name, Func<ScheduleEntry, T> make) where T : DeviceTask
        {
            string oldAddress = APRegistry.IPAddress;
            int oldPort = APRegistry.IPPort;
            var entry = new ScheduleEntry();
            T task;
            try
            {
                APRegistry.IPAddress = "127.0.0.1";
                APRegistry.IPPort = port;
                task = make(entry);
            }
            finally
            {
                APRegistry.IPAddress = oldAddress;
                APRegistry.IPPort = oldPort;
            }
            entry.Task = task;
            entry.Name = name;
            task.Connection = EConnections.TCPIP;
            return task;
        }

        /// <summary>
        /// The task's TCP/IP port, protected internal to AutoPoll, reached by reflection.
        /// </summary>
        public static SerialPortIP PortIP(Task task)
        {
            return (SerialPortIP)Port(task, "portIP");
        }

        /// <summary>
        /// One of DeviceTask's protected internal ports (port, portIP, portModem) by field name.
        /// </summary>
        public static SerialPort Port(Task task, string field)
        {
            return (SerialPort)typeof(DeviceTask).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(task);
        }

        /// <summary>
        /// Runs the task as the entry's thread does, bounded in time.
        /// </summary>
        public static void Execute(Task task, DateTime scheduled)
        {
            var t = new Thread(() => task.Execute(scheduled)) { IsBackground = true };
            t.Start();
            Assert.True(t.Join(60000), "task did not finish");
        }

        /// <summary>
        /// Polls done every 20 ms for up to ms milliseconds; false when it never came true.
        /// </summary>
        public static bool WaitFor(Func<bool> done, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// A loopback port free just now.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
