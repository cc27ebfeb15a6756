using System;
using System.Globalization;
using System.IO;
using DeviceStandIn;
using Xunit;
using static AutoPoll.Tests.TestSupport;

namespace AutoPoll.Tests
{
    /// <summary>
    /// Satlink entries over TCP/IP (SCP) against the stand-in Satlink: log download, time sync,
    /// setup get and send, and the refused download.
    /// </summary>
    public class SatlinkTests : TempDirTests
    {
        private readonly Device device;
        /// <summary>
        /// Taken once so the seeded rows, the scheduled time passed to Execute and the expected CSV
        /// stamps all share one reference time.
        /// </summary>
        private readonly DateTime now = DateTime.Now;

        public SatlinkTests()
        {
            // Rows at 3 h, 90 min and 30 min back; only the last has quality B, which the CSV
            // writes as Bad.
            device = StartStandIn("satlink", "satlink",
                Row(now.AddHours(-3), "Stage", "1.5"),
                Row(now.AddMinutes(-90), "Stage", "1.25"),
                Row(now.AddMinutes(-30), "Battery", "12.75", "B"));
            // Same password NewTask gives the task, so the default task's login is granted.
            device.Password = "secret";
        }

        private static string CsvLine(DateTime t, string label, string value, string quality)
        {
            return Stamp(t) + "," + label + "," + value + "," + quality;
        }

        /// <summary>
        /// A Satlink task of a schedule entry, connected over TCP/IP to the stand-in as a new
        /// task takes the address and port from the Options defaults.
        /// </summary>
        private SatlinkTask NewTask(EDeviceActions action)
        {
            SatlinkTask task = TestSupport.NewTask(listener.Port, "Satlink", e => new SatlinkTask(e));
            task.Action = (int)action;
            task.DownloadOutputFile = Path.Combine(dir, "satlink.csv");
            task.RequiresLogin = true;
            task.Password = "secret";
            return task;
        }

        [Fact]
        public void DownloadLog_WritesTheSpansReadingsToTheCsv()
        {
            SatlinkTask task = NewTask(EDeviceActions.DownloadLog);
            // A 2 h span back from now leaves out the 3 h row and keeps the 90 and 30 min rows.
            task.DownloadType = EDownloadTypes.RecentSpan;
            task.DownloadSpan = TimeSpan.FromHours(2);

            // Values keep the decimal point under a culture that writes a decimal comma.
            CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture;
            // Default culture is switched to one with a decimal comma and restored in finally, so
            // a culture-bound value format would show up as 1,25 in the output.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                Execute(task, now);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }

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

            Execute(task, now);

            Assert.False(task.Error, task.Status);
            // Whole log: all three seeded rows, including the one 3 h back.
            Assert.Equal(3, File.ReadAllLines(task.DownloadOutputFile).Length);
        }

        /// <summary>
        /// Both cases get no granted login: one logs in with the wrong password, the other skips
        /// login with an empty password.
        /// </summary>
        [Theory]
        [InlineData(true, "wrong")]
        [InlineData(false, "")]
        public void DownloadLog_WithoutAGrantedLoginIsRefused(bool requiresLogin, string password)
        {
            SatlinkTask task = NewTask(EDeviceActions.DownloadLog);
            task.DownloadType = EDownloadTypes.WholeLog;
            task.RequiresLogin = requiresLogin;
            task.Password = password;

            Execute(task, now);

            Assert.True(task.Error);
            Assert.Equal("Error: Satlink refused download command.", task.Status);
            // A refused download leaves no CSV behind.
            Assert.False(File.Exists(task.DownloadOutputFile));
        }

        [Fact]
        public void SyncTime_SetsTheDeviceClockWithTheLocalOffset()
        {
            // Device clock starts 5 h behind, so a passing check shows the clock was really set.
            device.SetClock(now.AddHours(-5));
            SatlinkTask task = NewTask(EDeviceActions.SyncTime);
            // 90 minutes: the device should end up within 5 s of local time plus 1.5 h.
            task.LocalTimeOffset = 90;

            Execute(task, now);

            Assert.False(task.Error, task.Status);
            Assert.InRange((device.Now - DateTime.Now.AddMinutes(90)).TotalSeconds, -5, 5);
        }

        [Fact]
        public void GetSetup_SavesTheDeviceSetup()
        {
            // CRLF line ends are kept so the check below catches any change in bytes.
            File.WriteAllText(device.PathOf("setup.txt"), "INTERVAL=15\r\nTX=ON\r\n");
            SatlinkTask task = NewTask(EDeviceActions.GetSetup);
            task.LocalFile = Path.Combine(dir, "got.txt");

            Execute(task, now);

            Assert.False(task.Error, task.Status);
            Assert.Equal("INTERVAL=15\r\nTX=ON\r\n", File.ReadAllText(task.LocalFile));
        }

        [Fact]
        public void SendSetup_StoresTheSetupAndRestartsTheDeviceInService()
        {
            SatlinkTask task = NewTask(EDeviceActions.SendSetup);
            task.LocalFile = Path.Combine(dir, "send.txt");
            File.WriteAllText(task.LocalFile, "INTERVAL=60\r\n");

            Execute(task, now);

            Assert.False(task.Error, task.Status);
            Assert.Equal("INTERVAL=60\r\n", File.ReadAllText(device.PathOf("setup.txt")));
            // The send restarts the device once and it is recording again afterwards.
            Assert.Equal(1, device.Reboots);
            Assert.True(device.Recording);
        }
    }
}
