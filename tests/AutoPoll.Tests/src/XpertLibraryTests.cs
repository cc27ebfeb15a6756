using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DeviceStandIn;
using Garvevex.SerialComm;
using Garvevex.Xpert;
using Xunit;

namespace AutoPoll.Tests
{
    /// <summary>
    /// Garvevex.Xpert's console jobs (LogDownload, FileGet, FileSend, TimeSync) after
    /// CommandLine.Login over a SerialPortIP to the stand-in's Xpert console, directly and through
    /// the redirector; and the SerialPortIP read rules the console code rests on.
    /// </summary>
    public class XpertLibraryTests : TempDirTests
    {
        private readonly Device device;

        public XpertLibraryTests()
        {
            // Readings 15 minutes apart, from 09:45 to 10:45.
            device = StartStandIn("xpert", "xpert",
                "01/02/2026,09:45:00,Stage,1.10,ft,G",
                "01/02/2026,10:00:00,Stage,1.20,ft,G",
                "01/02/2026,10:15:00,Stage,1.25,ft,G",
                "01/02/2026,10:30:00,Stage,1.30,ft,G",
                "01/02/2026,10:45:00,Stage,1.35,ft,G");
            // The credentials CommandLine.Login must give; Connect uses them,
            // LoginWithAWrongPasswordFails does not.
            device.UserName = "op";
            device.Password = "secret";
        }

        /// <summary>
        /// An open, logged-in port, as XpertTask's command-line paths make one.
        /// </summary>
        private SerialPortIP Connect(int timeout = 5)
        {
            // 5 as the port's timeout; empty redirector credentials since this port goes straight
            // to the console.
            var port = new SerialPortIP("127.0.0.1", listener.Port, timeout, "", "");
            port.Open();
            Assert.True(new CommandLine(port, "op", "secret").Login());
            return port;
        }

        private static void Run(Garvevex.DeviceActions.DeviceAction action, Func<bool> busy)
        {
            // Start runs the action in the background, so the busy flag is polled for up to 60 s.
            action.Start();
            Assert.True(TestSupport.WaitFor(() => !busy(), 60000));
        }

        [Fact]
        public void LogDownloadOfASpanGetsExactlyTheDeviceLinesInIt()
        {
            SerialPortIP port = Connect();
            // 10:00 to 10:30 covers the 10:00, 10:15 and 10:30 readings, both ends included, as
            // the count of 3 below shows.
            var dl = new LogDownload(port)
            {
                LogFile = "SSP.LOG",
                StartTime = new DateTime(2026, 1, 2, 10, 0, 0),
                EndTime = new DateTime(2026, 1, 2, 10, 30, 0),
                OutputFile = Path.Combine(dir, "out.csv"),
                SeparateDateTime = true
            };
            Run(dl, () => dl.IsDownloading);
            port.Close();

            Assert.False(dl.Error, dl.Status);
            // The output is the device's own lines, CRLF-joined, with a closing CRLF.
            Assert.Equal(string.Join("\r\n", device.LogLines(dl.StartTime, dl.EndTime)) + "\r\n", File.ReadAllText(dl.OutputFile));
            Assert.Equal(3, device.LogLines(dl.StartTime, dl.EndTime).Count);

            // a span without readings: the prompt comes straight back, nothing is written
            port = Connect();
            // A day after every reading, so the span is empty.
            var none = new LogDownload(port)
            {
                LogFile = "SSP.LOG",
                StartTime = new DateTime(2026, 1, 3),
                EndTime = new DateTime(2026, 1, 4),
                OutputFile = Path.Combine(dir, "none.csv")
            };
            Run(none, () => none.IsDownloading);
            port.Close();
            Assert.False(none.Error, none.Status);
            Assert.False(File.Exists(none.OutputFile));
        }

        /// <summary>
        /// 1124 bytes come as a 1K block and a 128-byte block, cut back to the size in block 0.
        /// </summary>
        [Fact]
        public void FileGetMovesTheBytesAndReportsAMissingFile()
        {
            // 1124 = 1024 + 100: a full 1K block, then a 128-byte block of which 28 bytes are cut.
            // The seeded Random makes the content repeatable.
            var bytes = new byte[1124];
            new Random(3).NextBytes(bytes);
            File.WriteAllBytes(device.PathOf("setup.ssf"), bytes);
            SerialPortIP port = Connect();
            var get = new FileGet(port) { RemoteFile = "setup.ssf", LocalFile = Path.Combine(dir, "got.ssf") };
            Run(get, () => get.IsGetting);
            port.Close();
            Assert.False(get.Error, get.Status);
            Assert.Equal(bytes, File.ReadAllBytes(get.LocalFile));

            port = Connect();
            var missing = new FileGet(port) { RemoteFile = "none.ssf", LocalFile = Path.Combine(dir, "none.ssf") };
            Run(missing, () => missing.IsGetting);
            port.Close();
            Assert.True(missing.Error);
            Assert.Equal("File not found on target", missing.Status);
        }

        [Fact]
        public void FileSendMovesTheBytes()
        {
            var bytes = Encoding.ASCII.GetBytes(new string('x', 2100) + "end");
            // A name with a space; the device stores the file under the same name.
            string local = Path.Combine(dir, "new setup.ssf");
            File.WriteAllBytes(local, bytes);
            SerialPortIP port = Connect();
            var send = new FileSend(port) { LocalFile = local };
            Run(send, () => send.IsSending);
            port.Close();
            Assert.False(send.Error, send.Status);
            string stored = device.PathOf("new setup.ssf");
            // The wait's result goes unchecked; the read below fails if the file never came.
            TestSupport.WaitFor(() => File.Exists(stored), 5000); // the stand-in files it as the transfer ends
            Assert.Equal(bytes, File.ReadAllBytes(stored));
        }

        /// <summary>
        /// Without a login the console never says "Ready to receive": the send must fail.
        /// </summary>
        [Fact]
        public void FileSendFailsWhenTheDeviceIsNotReadyToReceive()
        {
            string local = Path.Combine(dir, "a.txt");
            File.WriteAllText(local, "abc");
            // No login and a 1 s timeout, so the send gives up quickly.
            var port = new SerialPortIP("127.0.0.1", listener.Port, 1, "", "");
            port.Open();
            var send = new FileSend(port) { LocalFile = local };
            Run(send, () => send.IsSending);
            port.Close();
            Assert.True(send.Error);
            // The failed send leaves nothing stored on the device.
            Assert.False(File.Exists(device.PathOf("a.txt")));
        }

        [Fact]
        public void TimeSyncSetsTheDeviceClock()
        {
            SerialPortIP port = Connect();
            // A −3 h offset: the device clock should end 3 h behind local time, within 5 s.
            var sync = new TimeSync(port) { LocalTimeOffset = TimeSpan.FromHours(-3) };
            Run(sync, () => sync.IsSyncing);
            port.Close();
            Assert.False(sync.Error, sync.Status);
            Assert.InRange((device.Now - DateTime.Now.AddHours(-3)).TotalSeconds, -5, 5);
        }

        [Fact]
        public void LoginWithAWrongPasswordFails()
        {
            var port = new SerialPortIP("127.0.0.1", listener.Port, 5, "", "");
            port.Open();
            Assert.False(new CommandLine(port, "op", "wrong").Login());
            port.Close();
        }

        /// <summary>
        /// Redirector mode: the redirector checks its own login, then joins the station named.
        /// </summary>
        [Fact]
        public void RedirectorModeReachesTheNamedStation()
        {
            // The redirector has its own credentials, separate from the Xpert console's op/secret.
            var redirDevice = new Device("redirector", Path.Combine(dir, "redirector")) { UserName = "ru", Password = "rp" };
            Listener redirector = Listener.Start(redirDevice, "redirector", 0);
            try
            {
                var port = new SerialPortIP("127.0.0.1", redirector.Port, 5, "ru", "bad") { UseRedirector = true, RedirStationName = "xpert" };
                // The redirector rejects its own login, so Open throws before any station is
                // joined.
                Assert.ThrowsAny<IOException>(() => port.Open());

                // The same port object opens again once the redirector password is right.
                port.RedirPassword = "rp";
                port.Open();
                Assert.True(new CommandLine(port, "op", "secret").Login());
                // StopRecording reaches the Xpert through the redirector, as its Recording flag
                // shows below.
                Assert.True(new CommandLine(port).StopRecording());
                port.Close();
                Assert.False(device.Recording);
            }
            finally
            {
                redirector.Stop();
            }
        }

        /// <summary>
        /// Read returns what came once the line is quiet for the interval, 0 at the total timeout,
        /// and 0 at once after InterruptRead from another thread until the next Open.
        /// </summary>
        [Fact]
        public void ReadFollowsTheIntervalAndTotalTimeoutsAndInterruptRead()
        {
            // A bare peer lets the test choose exactly when bytes arrive.
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            try
            {
                var port = new SerialPortIP("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port, 5, "", "");
                port.Open();
                TcpClient remote = peer.AcceptTcpClient();
                // Going by the timings below, the first two values act as a 300 ms quiet interval
                // and a 2000 ms total timeout.
                port.SetCommTimeouts(300, 2000, 0, 1000, 0);

                remote.GetStream().Write(new byte[] {1, 2, 3}, 0, 3);
                var buf = new byte[10];
                Stopwatch clock = Stopwatch.StartNew();
                // The three bytes return once the line has been quiet for about the 300 ms
                // interval.
                Assert.Equal(3, port.Read(buf));
                Assert.InRange(clock.ElapsedMilliseconds, 250, 1500);

                clock.Restart();
                // Nothing is sent, so Read returns 0 at the 2000 ms total timeout.
                Assert.Equal(0, port.Read(buf));
                Assert.InRange(clock.ElapsedMilliseconds, 1900, 3500);

                port.SetCommTimeouts(0, 0, 0, 1000, 0);
                // Both timeouts are now 0; InterruptRead from another thread after 300 ms is what
                // ends the read with 0.
                new Thread(() => { Thread.Sleep(300); port.InterruptRead(true); }) { IsBackground = true }.Start();
                clock.Restart();
                Assert.Equal(0, port.Read(buf));
                Assert.InRange(clock.ElapsedMilliseconds, 250, 3000);

                // Reopening clears the interrupt; the peer accepts the new connection and a
                // one-byte read works again.
                port.Open();
                TcpClient remote2 = peer.AcceptTcpClient();
                remote2.GetStream().Write(new byte[] {4}, 0, 1);
                Assert.Equal(1, port.Read(new byte[1]));
                port.Close();
                remote.Close();
                remote2.Close();
            }
            finally
            {
                peer.Stop();
            }
        }
    }
}
