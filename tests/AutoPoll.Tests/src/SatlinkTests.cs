using System;
using System.Globalization;
using System.IO;
using System.Threading;
using DeviceStandIn;
using Xunit;

namespace AutoPoll.Tests
{
    /// <summary>
    /// Satlink entries over TCP/IP (SCP) against the stand-in Satlink: log download, time sync,
    /// setup get and send, and the refused download.
    /// </summary>
    public class SatlinkTests : IDisposable
    {
        private readonly string dir;
        private readonly Device device;
        private readonly Listener listener;
        private readonly DateTime now = DateTime.Now;

        public SatlinkTests()
        {
            dir = Path.Combine(Path.GetTempPath(), "SatlinkTests-" + Guid.NewGuid().ToString("N"));
            device = new Device("satlink", Path.Combine(dir, "satlink"));
            device.Password = "secret";
            File.WriteAllLines(device.PathOf("log.csv"), new[]
            {
                Line(now.AddHours(-3), "Stage", "1.5", "G"),
                Line(now.AddMinutes(-90), "Stage", "1.25", "G"),
                Line(now.AddMinutes(-30), "Battery", "12.75", "B"),
            });
            listener = Listener.Start(device, "satlink", 0);
        }

        public void Dispose()
        {
            listener.Stop();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        private static string Line(DateTime t, string label, string value, string quality)
        {
            return t.ToString("MM/dd/yyyy,HH:mm:ss", CultureInfo.InvariantCulture) + "," + label + "," + value + ",ft," + quality;
        }

        private static string CsvLine(DateTime t, string label, string value, string quality)
        {
            return t.ToString("MM/dd/yyyy,HH:mm:ss", CultureInfo.InvariantCulture) + "," + label + "," + value + "," + quality;
        }

        /// <summary>
        /// A Satlink task of a schedule entry, connected over TCP/IP to the stand-in as a new
        /// task takes the address and port from the Options defaults.
        /// </summary>
        private SatlinkTask NewTask(EDeviceActions action)
        {
            string oldAddress = APRegistry.IPAddress;
            int oldPort = APRegistry.IPPort;
            var entry = new ScheduleEntry();
            SatlinkTask task;
            try
            {
                APRegistry.IPAddress = "127.0.0.1";
                APRegistry.IPPort = listener.Port;
                task = new SatlinkTask(entry);
            }
            finally
            {
                APRegistry.IPAddress = oldAddress;
                APRegistry.IPPort = oldPort;
            }
            entry.Task = task;
            entry.Name = "Satlink";
            task.Action = (int)action;
            task.Connection = EConnections.TCPIP;
            task.DownloadOutputFile = Path.Combine(dir, "satlink.csv");
            task.RequiresLogin = true;
            task.Password = "secret";
            return task;
        }

        // Runs the task as the entry's thread does, bounded in time.
        private void Execute(SatlinkTask task)
        {
            var t = new Thread(() => task.Execute(now)) { IsBackground = true };
            t.Start();
            Assert.True(t.Join(60000), "task did not finish");
        }

        [Fact]
        public void DownloadLog_WritesTheSpansReadingsToTheCsv()
        {
            SatlinkTask task = NewTask(EDeviceActions.DownloadLog);
            task.DownloadType = EDownloadTypes.RecentSpan;
            task.DownloadSpan = TimeSpan.FromHours(2);

            Execute(task);

            Assert.False(task.Error, task.Status);
            Assert.Equal("OK", task.Status);
            Assert.Equal(new[]
            {
                CsvLine(now.AddMinutes(-90), "Stage", "1.25", "Good"),
                CsvLine(now.AddMinutes(-30), "Battery", "12.75", "Bad"),
            }, File.ReadAllLines(task.DownloadOutputFile));
        }

        [Fact]
        public void DownloadLog_WholeLogAsksForEveryReading()
        {
            SatlinkTask task = NewTask(EDeviceActions.DownloadLog);
            task.DownloadType = EDownloadTypes.WholeLog;

            Execute(task);

            Assert.False(task.Error, task.Status);
            Assert.Equal(3, File.ReadAllLines(task.DownloadOutputFile).Length);
        }

        [Theory]
        [InlineData(true, "wrong")]
        [InlineData(false, "")]
        public void DownloadLog_WithoutAGrantedLoginIsRefused(bool requiresLogin, string password)
        {
            SatlinkTask task = NewTask(EDeviceActions.DownloadLog);
            task.DownloadType = EDownloadTypes.WholeLog;
            task.RequiresLogin = requiresLogin;
            task.Password = password;

            Execute(task);

            Assert.True(task.Error);
            Assert.Equal("Error: Satlink refused download command.", task.Status);
            Assert.False(File.Exists(task.DownloadOutputFile));
        }

        [Fact]
        public void SyncTime_SetsTheDeviceClockWithTheLocalOffset()
        {
            device.SetClock(now.AddHours(-5));
            SatlinkTask task = NewTask(EDeviceActions.SyncTime);
            task.LocalTimeOffset = 90;

            Execute(task);

            Assert.False(task.Error, task.Status);
            Assert.InRange((device.Now - DateTime.Now.AddMinutes(90)).TotalSeconds, -5, 5);
        }

        [Fact]
        public void GetSetup_SavesTheDeviceSetup()
        {
            File.WriteAllText(device.PathOf("setup.txt"), "INTERVAL=15\r\nTX=ON\r\n");
            SatlinkTask task = NewTask(EDeviceActions.GetSetup);
            task.LocalFile = Path.Combine(dir, "got.txt");

            Execute(task);

            Assert.False(task.Error, task.Status);
            Assert.Equal("INTERVAL=15\r\nTX=ON\r\n", File.ReadAllText(task.LocalFile));
        }

        [Fact]
        public void SendSetup_StoresTheSetupAndRestartsTheDeviceInService()
        {
            SatlinkTask task = NewTask(EDeviceActions.SendSetup);
            task.LocalFile = Path.Combine(dir, "send.txt");
            File.WriteAllText(task.LocalFile, "INTERVAL=60\r\n");

            Execute(task);

            Assert.False(task.Error, task.Status);
            Assert.Equal("INTERVAL=60\r\n", File.ReadAllText(device.PathOf("setup.txt")));
            Assert.Equal(1, device.Reboots);
            Assert.True(device.Recording);
        }
    }
}
