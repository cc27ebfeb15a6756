using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AutoPoll;
using Garvevex.SerialComm;
using Xunit;
using static AutoPoll.Tests.TestSupport;

namespace AutoPoll.Tests
{
    /// <summary>
    /// The main window's own paths: new entry, run now, save/open, broadcast, event log.
    /// </summary>
    public class MainFormTests : TempDirTests
    {
        private readonly MainForm form;

        public MainFormTests()
        {
            // One form per test, since xUnit makes a new instance for each.
            form = new MainForm();
        }

        public override void Dispose()
        {
            form.Shutdown();
            form.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// An Xpert download entry made by MainForm, pointed at 127.0.0.1:port.
        /// </summary>
        private ScheduleEntry XpertEntry(string name, int port, EDeviceActions action)
        {
            // Built with CreateEntry, as the new-entry command would build it. The download file
            // is named after the entry, so a test can read it back.
            ScheduleEntry sched = MainForm.CreateEntry(EDeviceTypes.Xpert);
            sched.Name = name;
            XpertTask task = (XpertTask)sched.Task;
            task.Connection = EConnections.TCPIP;
            task.Action = (int)action;
            task.DownloadType = EDownloadTypes.WholeLog;
            task.DownloadOutputFile = Path.Combine(dir, name + ".csv");
            SerialPortIP ip = TestSupport.PortIP(task);
            ip.IPAddress = "127.0.0.1";
            ip.IPPort = port;
            return sched;
        }

        private static void WaitRun(ScheduleEntry sched)
        {
            // LastTime leaves "None" once a run has happened. Waiting for IsExecuting to clear as
            // well ensures that run has ended, within 60 s.
            WaitFor(() => sched.LastTime != "None" && !sched.Task.IsExecuting, 60000);
            Thread.Sleep(300);
        }

        private bool[] oldFlags;
        private int oldPort;

        private void StartBroadcast()
        {
            // The three flags are stored in this order and StopBroadcast restores them by the same
            // indexes.
            oldFlags = new bool[] { APRegistry.EnableBroadcast, APRegistry.SuppressBroadcastHeader, APRegistry.UseTextBroadcastHeaders };
            oldPort = APRegistry.BroadcastIPPort;
            APRegistry.EnableBroadcast = true;
            APRegistry.SuppressBroadcastHeader = false;
            // Text headers and header suppression are turned off, so the binary 320-byte header is
            // what clients receive.
            APRegistry.UseTextBroadcastHeaders = false;
            APRegistry.BroadcastIPPort = FreePort();
            // The form picks up the new settings here. The tests connect to the port right after
            // this call returns.
            form.ApplyOptions();
        }

        private void StopBroadcast()
        {
            APRegistry.EnableBroadcast = oldFlags[0];
            APRegistry.SuppressBroadcastHeader = oldFlags[1];
            APRegistry.UseTextBroadcastHeaders = oldFlags[2];
            APRegistry.BroadcastIPPort = oldPort;
            form.ApplyOptions();
        }

        /// <summary>
        /// NetworkStream.Read can return fewer bytes than asked, so the loop keeps reading. A 0
        /// means the peer closed, and the assert then reports how many bytes arrived.
        /// </summary>
        private static byte[] ReadExactly(NetworkStream s, int n)
        {
            byte[] buf = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = s.Read(buf, got, n - got);
                if (r == 0)
                    break;
                got += r;
            }
            Assert.Equal(n, got);
            return buf;
        }

        [Fact]
        public void NewEntryRunNowDownloadsAndBroadcastsHeaderAndData()
        {
            StartStandIn("xpert", "xpert", Row(DateTime.Now.AddHours(-2), "Stage", "1.25"), Row(DateTime.Now.AddHours(-1), "Stage", "1.50"));
            try
            {
                StartBroadcast();
                // Connected before the run so this client is registered to receive the broadcast.
                using (var client = new TcpClient("127.0.0.1", APRegistry.BroadcastIPPort))
                {
                    client.ReceiveTimeout = 60000;
                    Thread.Sleep(500); // the server's accept thread adds the client

                    ContextEntry entry = form.AddEntry(XpertEntry("Station1", listener.Port, EDeviceActions.DownloadLog));
                    Assert.True(entry.sched.IsRunning);
                    form.RunNow(entry);
                    WaitRun(entry.sched);
                    // Refreshes the list after the run.
                    form.RefreshList();

                    Assert.False(entry.sched.Error, entry.sched.Status);
                    Assert.Equal("Ok", entry.sched.Status);
                    Assert.NotEqual("None", entry.sched.LastTime);
                    Assert.Equal(1, entry.sched.Task.Stats.TotalSuccessful);
                    Assert.Contains("1.50", File.ReadAllText(Path.Combine(dir, "Station1.csv")));

                    NetworkStream s = client.GetStream();
                    // Layout: name in bytes 0–78, device type in 79–157, action in 158–236, an
                    // empty field in 237–315, then the data length in 316–319.
                    byte[] header = ReadExactly(s, 320);
                    Assert.Equal("Station1", Encoding.ASCII.GetString(header, 0, 79).TrimEnd('\0'));
                    Assert.Equal("Xpert", Encoding.ASCII.GetString(header, 79, 79).TrimEnd('\0'));
                    Assert.Equal("DownloadLog", Encoding.ASCII.GetString(header, 158, 79).TrimEnd('\0'));
                    Assert.Equal("", Encoding.ASCII.GetString(header, 237, 79).TrimEnd('\0'));
                    // Big-endian. For example, bytes 0, 0, 1, 44 give 256 + 44 = 300.
                    int length = (header[316] << 24) | (header[317] << 16) | (header[318] << 8) | header[319];
                    Assert.Equal(entry.sched.Task.LastData.Length, length);
                    Assert.Contains("1.50", Encoding.ASCII.GetString(ReadExactly(s, length)));
                }
            }
            finally
            {
                StopBroadcast();
            }
        }

        [Fact]
        public void BroadcastDropsADisconnectedClientAndRunsStayOk()
        {
            try
            {
                StartBroadcast();
                // This client is closed before any run, so the server holds a connection whose
                // peer is gone.
                var dropped = new TcpClient("127.0.0.1", APRegistry.BroadcastIPPort);
                using (var client = new TcpClient("127.0.0.1", APRegistry.BroadcastIPPort))
                {
                    client.ReceiveTimeout = 10000;
                    Thread.Sleep(500);
                    dropped.Close();
                    ContextEntry entry = form.AddEntry(new ScheduleEntry());
                    // Three runs, since a send to a closed peer often fails only on a later write.
                    // Each run must still deliver a header to the live client and end without
                    // error.
                    for (int i = 1; i <= 3; i++)
                    {
                        form.RunNow(entry);
                        ReadExactly(client.GetStream(), 320);
                        Assert.False(entry.sched.Error, entry.sched.Status);
                    }
                }
            }
            finally
            {
                StopBroadcast();
            }
        }

        [Fact]
        public void SavedScheduleOpensWithSameEntriesStarted()
        {
            // Port 1 is never contacted, because this entry is only saved and reopened, not run.
            ScheduleEntry a = XpertEntry("Alpha site", 1, EDeviceActions.SyncTime);
            a.Interval = new TimeSpan(1, 30, 0);
            a.Enabled = true;
            form.AddEntry(a);
            form.AddEntry(MainForm.CreateEntry(EDeviceTypes.SDR));
            form.AddEntry(MainForm.CreateEntry(EDeviceTypes.Alpha2));
            string path = Path.Combine(dir, "setup.pol");
            string oldLast = APRegistry.LastSetupFile;
            // Saving also records the path as the last setup file. The old value is restored in
            // the finally block.
            form.SaveSchedule(path);
            Assert.Equal(path, APRegistry.LastSetupFile);

            using (MainForm other = new MainForm())
            {
                other.OpenSchedule(path);
                try
                {
                    Assert.Equal(3, other.Entries.Count);
                    // Entries must come back in the order they were added.
                    ScheduleEntry a2 = ((ContextEntry)other.Entries[0]).sched;
                    Assert.Equal("Alpha site", a2.Name);
                    Assert.True(a2.Enabled);
                    Assert.Equal(new TimeSpan(1, 30, 0), a2.Interval);
                    Assert.Equal("SyncTime", a2.Task.ActionID);
                    // The loaded task must point back to the entry that holds it.
                    Assert.Same(a2, a2.Task.Schedule);
                    Assert.IsType<SDRTask>(((ContextEntry)other.Entries[1]).sched.Task);
                    Assert.Equal(EDeviceTypes.Alpha2, ((DeviceTask)((ContextEntry)other.Entries[2]).sched.Task).DeviceType);
                    foreach (ContextEntry c in other.Entries)
                        Assert.True(c.sched.IsRunning);
                }
                finally
                {
                    // The reopened form's entries were started by OpenSchedule, so their threads
                    // are stopped here, before the using block disposes the form.
                    other.Shutdown();
                    APRegistry.LastSetupFile = oldLast;
                }
            }
        }

        [Fact]
        public void ImportedSDRPollSetupEntriesAreAddedAndStarted()
        {
            string path = Path.Combine(dir, "old.rcl");
            // BinaryWriter writes ints and longs little-endian and strings with a length prefix,
            // which is the layout a BinaryReader reads back. Only the fields asserted below are
            // checked.
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(1); // setup version
                w.Write("River"); w.Write(20); w.Write("127.0.0.1"); w.Write(5003); w.Write(true);
                w.Write(0L); w.Write(TimeSpan.FromHours(2).Ticks); w.Write(3);
                w.Write((int)EDownloadTypes.WholeLog); w.Write(0L); w.Write(Path.Combine(dir, "river.csv")); w.Write(0); w.Write(2);
            }
            form.ImportSDRPollSetup(path);

            // Assert.Single fails unless there is exactly one entry and returns it.
            ScheduleEntry s = ((ContextEntry)Assert.Single(form.Entries)).sched;
            Assert.Equal("River", s.Name);
            Assert.True(s.Enabled);
            Assert.Equal(TimeSpan.FromHours(2), s.Interval);
            Assert.Equal(EConnections.TCPIP, ((SDRTask)s.Task).Connection);
            Assert.True(s.IsRunning);
        }

        [Fact]
        public void RestartAppliesEditedScheduleAndShutdownEndsEveryThread()
        {
            ContextEntry plain = form.AddEntry(new ScheduleEntry());
            plain.sched.Enabled = true;
            plain.sched.Interval = TimeSpan.FromSeconds(1);
            // A disabled entry's thread waits forever; only a restart picks up the edit.
            form.RestartEntry(plain);
            // A capture entry on a free port. The test only needs it to be executing when Shutdown
            // is called.
            ScheduleEntry cap = XpertEntry("Cap", FreePort(), EDeviceActions.Capture);
            cap.Enabled = true;
            form.AddEntry(cap);
            // Both conditions are asserted again afterwards, so a WaitFor timeout shows which one
            // failed.
            WaitFor(() => plain.sched.LastTime != "None" && cap.Task.IsExecuting, 10000);
            Assert.NotEqual("None", plain.sched.LastTime);
            Assert.True(cap.Task.IsExecuting);

            form.Shutdown();
            Assert.False(plain.sched.IsRunning);
            Assert.False(cap.IsRunning);
        }

        [Fact]
        public void EventLogFileGetsTraceLines()
        {
            string oldFile = APRegistry.DefaultEventLogFile;
            bool oldAuto = APRegistry.AutoEventLog;
            string log = Path.Combine(dir, "events.txt");
            try
            {
                APRegistry.DefaultEventLogFile = log;
                APRegistry.AutoEventLog = true;
                form.Show();
                ContextEntry entry = form.AddEntry(new ScheduleEntry());
                form.RunNow(entry);
                WaitRun(entry.sched);
                // Called inside the try so logging has stopped before the registry is restored and
                // the file is read.
                form.Shutdown();
            }
            finally
            {
                APRegistry.DefaultEventLogFile = oldFile;
                APRegistry.AutoEventLog = oldAuto;
            }
            string text = File.ReadAllText(log);
            Assert.Contains(" - Started event logging.", text);
            // The expected line relies on a new ScheduleEntry being named Station.
            Assert.Contains(" - Signaling Station to RunNow.", text);
            Assert.Contains(" - Stopping event logging.", text);
        }
    }
}
