/*
 * Tests that a Capture entry of an XpertTask listens on a free loopback port and files what a
 * Station connecting to it sends. Raw bytes go to the download output file, and ST0 reports go to
 * self-timed, alarm, forced and command-response files. Each test builds its entry with
 * NewCaptureEntry, which also sets the shared port field, then starts it and drives one or more
 * Station runs through Send. It ends the entry with StopAndWait, mostly from a finally block. The
 * shared device's log.csv feeds the station's !LAST answer, which is why LastLine appears in both
 * the log and commands.txt.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using DeviceStandIn;
using Xunit;

namespace AutoPoll.Tests
{
    /// <summary>
    /// Capture entries over TCP/IP, fed by the stand-in station: raw data, and Hydromet Cloud (ST0)
    /// reports with the server's login and queued commands.
    /// </summary>
    public class CaptureTests : TempDirTests
    {
        /// <summary>
        /// The newest line of the station's log; !LAST answers with it, and the command test
        /// expects it at the end of commands.txt.
        /// </summary>
        private const string LastLine = "01/02/2026,10:15:00,Stage,1.25,ft,G";
        /// <summary>
        /// Backs every Station in these tests: its folder holds log.csv, and its UserName and
        /// Password decide the station's answer to "!login=".
        /// </summary>
        private readonly Device device;
        /// <summary>
        /// Set by NewCaptureEntry and read by Send and StopAndWait, so NewCaptureEntry must run
        /// before either of them.
        /// </summary>
        private int port;

        public CaptureTests()
        {
            device = new Device("station", Path.Combine(dir, "station"));
            // The lines are in time order, so the last of LogLines, which !LAST returns, is
            // LastLine.
            File.WriteAllText(device.PathOf("log.csv"), "01/02/2026,10:00:00,Stage,1.20,ft,G\r\n" + LastLine + "\r\n");
        }

        private string PathOf(string name)
        {
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// An enabled Capture entry of an Xpert task listening on a free port, as the task dialog
        /// sets one up (the port comes from the Options defaults a new task takes).
        /// </summary>
        private ScheduleEntry NewCaptureEntry(bool cloud)
        {
            // The port is free when it is picked; CaptureOnATakenPortKeepsShowingTheErrorAndStops
            // binds it first so that the capture cannot listen on it.
            port = TestSupport.FreePort();
            XpertTask task = TestSupport.NewTask(port, "Capture", e => new XpertTask(e));
            ScheduleEntry entry = task.Schedule;
            entry.Enabled = true;
            task.Action = (int)EDeviceActions.Capture;
            task.UseHydrometCloudProtocol = cloud;
            task.DownloadOutputFile = PathOf("selftimed.txt");
            task.ST0.AlarmTxCaptureFile = PathOf("alarms.txt");
            task.ST0.ForcedTxCaptureFile = PathOf("forced.txt");
            task.ST0.CommandResponseCaptureFile = PathOf("commands.txt");
            // The station feeds this password into the ST0 CRC after ETX, so reports built with
            // "server" pass the check and reports built with any other password fail it.
            task.ST0.ServerPassword = "server";
            return entry;
        }

        /// <summary>
        /// The station connects (once the listener is up) and runs; returns what the server sent.
        /// </summary>
        private string Send(byte[] message, bool raw)
        {
            var station = new Station(device, "ST1");
            // Refused connects are retried every 100 ms for up to 10 seconds, because the capture
            // may not be listening yet right after Start; past the deadline the SocketException is
            // rethrown.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (true)
            {
                try
                {
                    // The 15-second receive timeout ends the run when the server neither replies
                    // nor closes the link.
                    return station.Run("127.0.0.1", port, message, raw, 15000);
                }
                catch (SocketException)
                {
                    if (DateTime.Now > end)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }

        private static byte[] Ascii(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }

        private static void WaitForStatus(Task task, string status)
        {
            TestSupport.WaitFor(() => task.IsExecuting && task.Status == status, 10000);
            // The extra 200 ms comes after the status is seen, giving the capture time to get past
            // setting it.
            Thread.Sleep(200);
        }

        private void StopAndWait(ScheduleEntry entry)
        {
            entry.Stop();
            bool stopped = TestSupport.WaitFor(() => !entry.IsRunning, 10000);
            // After 10 s without stopping, a connect is made to wake a capture blocked in accept.
            if (!stopped)
            {
                // Release a capture stuck in accept so no thread outlives the test.
                try { new TcpClient("127.0.0.1", port).Close(); } catch (SocketException) { }
            }
            Assert.True(stopped, "Stop did not end the capture");
            Assert.False(entry.Task.IsExecuting);
        }

        [Theory]
        [InlineData(EConnections.TCPIP)]
        [InlineData(EConnections.Redirector)]
        public void RawCaptureFilesStationBytesWithoutTelnetPrefixAndStopEndsIt(EConnections connection)
        {
            ScheduleEntry entry = NewCaptureEntry(false);
            ((XpertTask)entry.Task).Connection = connection;
            entry.Start();
            try
            {
                // The raw flag shuts the station's sending side, which ends each raw capture. The
                // first message is led by FF FB 03, and those bytes must not reach the file; the
                // second message is appended after the first.
                Send(Station.Raw(Ascii("A,1\r\nB,2\r\n"), true), true);
                Send(Station.Raw(Ascii("C,3\r\n"), false), true);
                Assert.Equal("A,1\r\nB,2\r\nC,3\r\n", File.ReadAllText(PathOf("selftimed.txt")));
                // Stop while the capture waits in accept for the next station.
                WaitForStatus(entry.Task, "Waiting for connection...");
            }
            finally
            {
                StopAndWait(entry);
            }
            Assert.False(entry.Task.Error, entry.Task.Status);
        }

        [Theory]
        [InlineData(EConnections.TCPIP, true)]
        [InlineData(EConnections.Redirector, true)]
        [InlineData(EConnections.TCPIP, false)]
        public void StopEndsACaptureFromAConnectedSilentStation(EConnections connection, bool cloud)
        {
            ScheduleEntry entry = NewCaptureEntry(cloud);
            ((XpertTask)entry.Task).Connection = connection;
            entry.Start();
            // An empty message with raw false leaves the station connected and silent until its 15
            // s timeout. Join succeeding within 5000 ms shows that Stop closed the link sooner.
            var station = new Thread(() => Send(new byte[0], false)) { IsBackground = true };
            station.Start();
            WaitForStatus(entry.Task, "Capturing from 127.0.0.1");
            StopAndWait(entry);
            Assert.False(entry.Task.Error, entry.Task.Status);
            Assert.True(station.Join(5000));
        }

        [Fact]
        public void CaptureOnATakenPortKeepsShowingTheErrorAndStops()
        {
            ScheduleEntry entry = NewCaptureEntry(false);
            var other = new TcpListener(IPAddress.Loopback, port);
            other.Start();
            try
            {
                entry.Start();
                // The Error flag is read only after 2.5 s, so it must still be set then, not only
                // just after the first failed listen.
                Thread.Sleep(2500);
                TestSupport.WaitFor(() => entry.Task.Error, 3000);
                Assert.True(entry.Task.Error, entry.Task.Status);
            }
            finally
            {
                StopAndWait(entry);
                other.Stop();
            }
        }

        [Fact]
        public void CaptureThatCannotWriteItsFileFailsTheRunAndClosesTheStation()
        {
            ScheduleEntry entry = NewCaptureEntry(false);
            ((XpertTask)entry.Task).DownloadOutputFile = Path.Combine(PathOf("missing"), "selftimed.txt");
            entry.Start();
            try
            {
                DateTime start = DateTime.Now;
                Send(Station.Raw(Ascii("A,1\r\n"), true), true);
                // The run has to end well before the station's 15 s receive timeout, which shows
                // that the capture closed the link after its write failed.
                Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(10), "The station was left connected");
                Assert.True(TestSupport.WaitFor(() => entry.Task.Stats.TotalFailed == 1, 5000), entry.Task.Status);
            }
            finally
            {
                StopAndWait(entry);
            }
        }

        [Fact]
        public void ST0ReportsLandInTheirFiles()
        {
            ScheduleEntry entry = NewCaptureEntry(true);
            entry.Start();
            try
            {
                // Session type '1' (outbound connect) is acknowledged with a CR.
                Assert.Equal("\r", Send(Station.Report('1', "ST1", '0', Ascii("10:00 Stage 1.20"), "server", false), false));
                // An alarm report (type '2') in session '0' gets no acknowledgement, so the server
                // sends nothing back.
                Assert.Equal("", Send(Station.Report('0', "ST1", '2', Ascii("Stage high 9.1"), "server", false), false));
                Send(Station.Report('0', "ST1", '8', Ascii("Forced 1.25\r"), "server", false), false);
                Assert.False(entry.Task.Error, entry.Task.Status);
            }
            finally
            {
                StopAndWait(entry);
            }
            // Self-timed data gets CR LF added; the alarm file gets a "<--- ... - Entering Alarm
            // --->" header before its data.
            Assert.Equal("10:00 Stage 1.20\r\n", File.ReadAllText(PathOf("selftimed.txt")));
            string alarms = File.ReadAllText(PathOf("alarms.txt"));
            Assert.StartsWith("<--- ", alarms);
            Assert.EndsWith(" - Entering Alarm --->\r\nStage high 9.1\r\n", alarms);
            // The forced file ends with the data exactly as sent, trailing CR included, and no CR
            // LF is added.
            Assert.EndsWith(" - Forced Transmission --->\r\nForced 1.25\r", File.ReadAllText(PathOf("forced.txt")));
        }

        [Fact]
        public void ST0WrongCrcOrServerPasswordLeavesErrorAndSavesNothing()
        {
            ScheduleEntry entry = NewCaptureEntry(true);
            entry.Start();
            try
            {
                // wrongCrc sends the CRC plus one, so the check fails even though the password is
                // right.
                Send(Station.Report('0', "ST1", '0', Ascii("10:00 Stage 1.20"), "server", true), false);
                Assert.True(entry.Task.Error);
                Assert.Equal("CRC check failure. Is server password correct?", entry.Task.Status);

                // This CRC is correct for "other", but the server checks it against "server", so
                // it gives the same failure status.
                Send(Station.Report('0', "ST1", '0', Ascii("10:00 Stage 1.20"), "other", false), false);
                Assert.True(entry.Task.Error);
                Assert.Equal("CRC check failure. Is server password correct?", entry.Task.Status);
            }
            finally
            {
                StopAndWait(entry);
            }
            // No self-timed file exists afterwards, so neither failed report was written.
            Assert.False(File.Exists(PathOf("selftimed.txt")));
        }

        [Fact]
        public void ST0QueuedCommandIsSentAfterLoginAndItsReplyFiled()
        {
            // The entry is saved and loaded as a setup file is, so the loaded task's ST0 is used.
            ScheduleEntry saved = NewCaptureEntry(true);
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, saved);
            stream.Position = 0;
            var entry = (ScheduleEntry)formatter.Deserialize(stream);
            var task = (XpertTask)entry.Task;
            task.RequiresLogin = true;
            task.UserName = "op";
            task.Password = "pw";
            // The device password differs from the task's "pw", so the first login gets "Login
            // Failed".
            device.UserName = "op";
            device.Password = "other";
            entry.Start();
            try
            {
                // The command is queued while the entry is already running and waiting for a
                // station.
                task.ST0.CommandsToSendOnce = "LAST";
                // A refused login leaves the queue for the next session.
                string sent = Send(Station.Report('0', "ST1", '0', Ascii("10:00 Stage 1.20"), "server", false), false);
                // Only the login line is sent; the queued LAST stays in the queue after the
                // refusal.
                Assert.Equal("!login=op,pw\r", sent);
                Assert.True(task.Error);
                Assert.Equal("Login error: failed to login", task.Status);

                device.Password = "pw";
                sent = Send(Station.Report('0', "ST1", '0', Ascii("10:15 Stage 1.25"), "server", false), false);
                // After a successful login the queued command goes out with a "!" prefix, and
                // CommandsToSendOnce is emptied.
                Assert.Equal("!login=op,pw\r!LAST\r", sent);
                Assert.False(task.Error, task.Status);
                Assert.Equal("", task.ST0.CommandsToSendOnce);
            }
            finally
            {
                StopAndWait(entry);
            }
            string commands = File.ReadAllText(PathOf("commands.txt"));
            // commands.txt ends with a header ending " --->", then the command, then the station's
            // reply LastLine.
            Assert.EndsWith(" --->\r\n!LAST\r\n" + LastLine + "\r\n", commands);
            // The first report's data is filed even though that session's login failed.
            Assert.Equal("10:00 Stage 1.20\r\n10:15 Stage 1.25\r\n", File.ReadAllText(PathOf("selftimed.txt")));
        }
    }
}
