using System;
using System.IO;
using System.Text;
using DeviceStandIn;
using Xunit;
using static AutoPoll.Tests.TestSupport;

namespace AutoPoll.Tests
{
    /// <summary>
    /// Command-line device tasks in Run Now entries against the stand-in's consoles: an Xpert and
    /// an Alpha logger download, sync, get and send setup; the monitor family downloads with its
    /// content and layout choices.
    /// </summary>
    public class TaskTests : TempDirTests
    {
        /// <summary>
        /// Runs the task's action through the entry's Run Now and waits for it to be counted.
        /// </summary>
        private static void RunNow(ScheduleEntry entry, int action)
        {
            ((DeviceTask)entry.Task).Action = action;
            // Counts are taken before the run so the wait below notices this run's attempt and the
            // success check is relative.
            int attempts = entry.Task.Stats.TotalAttempts;
            int successful = entry.Task.Stats.TotalSuccessful;
            entry.ExecuteNow();
            // The wait's result goes unchecked; a run that never ends fails on the success count
            // instead.
            WaitFor(() => entry.Task.Stats.TotalAttempts != attempts, 30000);
            Assert.False(entry.Error, entry.Status);
            Assert.Equal(successful + 1, entry.Task.Stats.TotalSuccessful);
        }

        [Theory]
        [InlineData("xpert")]
        [InlineData("alpha")]
        public void XpertConsoleJobsRun(string front)
        {
            DateTime now = DateTime.Now;
            // Rows at 3 h, 30 min and 10 min back; inSpan is the last two as CRLF lines, the ones
            // inside the 1 h limit.
            string[] log = { Row(now.AddHours(-3), "Stage", "1.25"), Row(now.AddMinutes(-30), "Stage", "1.5"), Row(now.AddMinutes(-10), "Stage", "1.75") };
            string inSpan = log[1] + "\r\n" + log[2] + "\r\n";
            Device device = StartStandIn(front, front, log);
            device.Password = "secret";
            // The Alpha case builds an AlphaTask as an XpertTask so the same steps run on both
            // fronts.
            XpertTask task = front == "xpert"
                ? NewTask(listener.Port, "Station", s => new XpertTask(s))
                : NewTask<XpertTask>(listener.Port, "Station", s => new AlphaTask(s, EDeviceTypes.Alpha1));
            ScheduleEntry entry = task.Schedule;
            task.RequiresLogin = true;
            task.Password = "secret";
            task.DownloadOutputFile = Path.Combine(dir, front + ".csv");
            // 120 minutes, so the station's clock should read local time plus 2 h after the sync.
            task.LocalTimeOffset = 120;
            // The task's default remote setup name is seeded on the device and reused as the local
            // file name.
            string setupName = task.RemoteFile;
            File.WriteAllText(device.PathOf(setupName), "device setup\r\n");
            entry.Start();
            try
            {
                // The station's clock is set to local time plus the offset.
                RunNow(entry, (int)EDeviceActions.SyncTime);
                Assert.InRange(device.Now, DateTime.Now.AddHours(2).AddSeconds(-5), DateTime.Now.AddHours(2).AddSeconds(5));

                // Since last, first run: the one-hour limit span back from the station's time.
                task.LocalTimeOffset = 0;
                device.SetClock(DateTime.Now);
                RunNow(entry, (int)EDeviceActions.DownloadLog);
                Assert.Equal(inSpan, File.ReadAllText(task.DownloadOutputFile));
                // LastData holds the same bytes the run wrote to the file.
                Assert.Equal(inSpan, Encoding.ASCII.GetString(task.LastData));

                task.LocalFile = Path.Combine(dir, setupName);
                RunNow(entry, (int)EDeviceActions.GetSetup);
                Assert.Equal("device setup\r\n", File.ReadAllText(task.LocalFile));

                File.WriteAllText(task.LocalFile, "new setup\r\n");
                RunNow(entry, (int)EDeviceActions.SendSetup);
                Assert.Equal("new setup\r\n", File.ReadAllText(device.PathOf(setupName)));
                // After the setup send on these consoles the station is restarted once and left
                // not recording.
                Assert.False(device.Recording);
                Assert.Equal(1, device.Reboots);
            }
            finally
            {
                entry.Stop();
            }
        }

        private ScheduleEntry MonitorEntry(string front, Func<ScheduleEntry, MonitorTask> make, DateTime now, out Device device)
        {
            // Two measurements at 30 and 10 min back, with a Power On event row between them.
            device = StartStandIn(front, front,
                Row(now.AddMinutes(-30), "M1", "1.5"), Row(now.AddMinutes(-30), "M2", "12.1"),
                Row(now.AddMinutes(-20), "Power On", "0"),
                Row(now.AddMinutes(-10), "M1", "1.75"), Row(now.AddMinutes(-10), "M2", "12"));
            MonitorTask task = NewTask(listener.Port, "Station", make);
            task.DownloadOutputFile = Path.Combine(dir, front + ".csv");
            task.IncludeHeader = true;
            return task.Schedule;
        }

        [Fact]
        public void RadarDownloadKeepsMeasurementsOnly()
        {
            DateTime now = DateTime.Now;
            Device device;
            // The radar task is looked up by name in MonitorTask's assembly and built with
            // Activator.
            Type radar = typeof(MonitorTask).Assembly.GetType("AutoPoll.RadarTask");
            ScheduleEntry entry = MonitorEntry("radar", s => (MonitorTask)Activator.CreateInstance(radar, s), now, out device);
            var task = (MonitorTask)entry.Task;
            // With Content 1 the expected file keeps the M1 and M2 rows and drops the Power On
            // row.
            task.Content = 1;
            // The working port is kept so it can be restored after the failing run.
            int port = PortIP(task).IPPort;
            entry.Start();
            try
            {
                // A failed download writes no file, not even the header.
                PortIP(task).IPPort = FreePort();
                entry.ExecuteNow();
                // The task is fresh, so any attempt at all marks the end of the failed run.
                WaitFor(() => task.Stats.TotalAttempts != 0, 30000);
                Assert.True(entry.Error);
                Assert.False(File.Exists(task.DownloadOutputFile));

                PortIP(task).IPPort = port;
                RunNow(entry, (int)EMonitorActions.DownloadLog);
            }
            finally
            {
                entry.Stop();
            }
            // IncludeHeader puts the column header first, then the measurement rows in log order.
            Assert.Equal("Date,Time,Label,Value,Units,Quality\r\n" +
                Row(now.AddMinutes(-30), "M1", "1.5") + "\r\n" + Row(now.AddMinutes(-30), "M2", "12.1") + "\r\n" +
                Row(now.AddMinutes(-10), "M1", "1.75") + "\r\n" + Row(now.AddMinutes(-10), "M2", "12") + "\r\n",
                File.ReadAllText(task.DownloadOutputFile));
            Assert.Equal("Radar", task.TypeID);
        }

        [Fact]
        public void Satlink3GroupFormatDownloadAppendsOneRowPerTime()
        {
            DateTime now = DateTime.Now;
            Device device;
            ScheduleEntry entry = MonitorEntry("satlink3", s => new Satlink3Task(s), now, out device);
            var task = (MonitorTask)entry.Task;
            // Content 2 in group layout: as expected below, each row holds only M1's value, in the
            // first of 32 M columns.
            task.Content = 2;
            task.GroupFormat = true;
            string header = "Date,Time";
            for (int i = 1; i <= 32; i++)
                header += ",M" + i;
            // 31 commas leave columns M2 to M32 empty after the M1 value.
            string empty = new string(',', 31);
            entry.Start();
            try
            {
                RunNow(entry, (int)EMonitorActions.DownloadLog);
                Assert.Equal(header + "\r\n" + Stamp(now.AddMinutes(-30)) + ",1.5" + empty + "\r\n" +
                    Stamp(now.AddMinutes(-10)) + ",1.75" + empty + "\r\n",
                    File.ReadAllText(task.DownloadOutputFile));

                // The next run starts after the last row and adds no second header.
                File.AppendAllText(device.PathOf("log.csv"), Row(now.AddMinutes(-5), "M1", "2") + "\r\n");
                RunNow(entry, (int)EMonitorActions.DownloadLog);
                // The second run's data is just the new row, with no header.
                Assert.Equal(Stamp(now.AddMinutes(-5)) + ",2" + empty + "\r\n", Encoding.ASCII.GetString(task.LastData));
            }
            finally
            {
                entry.Stop();
            }
        }
    }
}
