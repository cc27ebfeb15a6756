using System;
using System.IO;
using DeviceStandIn;
using Garvevex.Modbus;
using Xunit;
using static AutoPoll.Tests.TestSupport;

namespace AutoPoll.Tests
{
    /// <summary>
    /// Xpert and SDR entries with protocol Modbus over TCP/IP against the stand-in's Modbus fronts:
    /// log download, time sync, setup get and send, a wrong device ID; and the frame checks.
    /// </summary>
    public class ModbusTests : TempDirTests
    {
        private readonly DateTime now = DateTime.Now;
        private Device device;

        /// <summary>
        /// A task of a schedule entry for the stand-in device kind ("xpert" or "sdr"), over TCP/IP
        /// with protocol Modbus, taking address and port from the Options defaults as a new task does.
        /// </summary>
        private DeviceTask NewTask(string kind, EDeviceActions action)
        {
            // The rows are 3 h, 90 min and 30 min old.
            device = StartStandIn(kind, "modbus-" + kind,
                Row(now.AddHours(-3), "Stage", "1.5"),
                Row(now.AddMinutes(-90), "Stage", "1.25"),
                Row(now.AddMinutes(-30), "Battery", "12.75"));
            DeviceTask task;
            if (kind == "xpert")
            {
                // Qualified because the instance NewTask hides the statically imported method of
                // the same name.
                task = TestSupport.NewTask(listener.Port, kind, e => new XpertTask(e));
                task.Protocol = Garvevex.Xpert.EProtocols.Modbus;
            }
            else
            {
                task = TestSupport.NewTask(listener.Port, kind, e => new SDRTask(e));
                task.Protocol = Garvevex.SDR.EProtocols.Modbus;
            }
            task.Action = (int)action;
            task.DownloadOutputFile = Path.Combine(dir, kind + ".csv");
            task.LocalFile = Path.Combine(dir, "local.setup");
            task.RemoteFile = "device.setup";
            return task;
        }

        [Theory]
        [InlineData("xpert", false)]
        [InlineData("sdr", true)]
        public void DownloadLog_WritesTheSpansLines(string kind, bool separateDateTime)
        {
            DeviceTask task = NewTask(kind, EDeviceActions.DownloadLog);
            // A two-hour span back from now drops the 3 h row and keeps the 90 min and 30 min
            // rows.
            task.DownloadType = EDownloadTypes.RecentSpan;
            task.DownloadSpan = TimeSpan.FromHours(2);
            task.SeparateDateTime = separateDateTime;

            Execute(task, now);

            Assert.False(task.Error, task.Status);
            string[] expected = { Row(now.AddMinutes(-90), "Stage", "1.25"), Row(now.AddMinutes(-30), "Battery", "12.75") };
            if (!separateDateTime)
                expected = Array.ConvertAll(expected, l => l.Substring(0, 10) + " " + l.Substring(11));
            Assert.Equal(expected, File.ReadAllLines(task.DownloadOutputFile));
        }

        [Theory]
        [InlineData("xpert")]
        [InlineData("sdr")]
        public void SyncTime_SetsTheDeviceClockWithTheLocalOffset(string kind)
        {
            DeviceTask task = NewTask(kind, EDeviceActions.SyncTime);
            // The clock is set 5 h behind. With an offset of 90, the device must end within 5 s of
            // local time plus 90 minutes.
            device.SetClock(now.AddHours(-5));
            task.LocalTimeOffset = 90;

            Execute(task, now);

            Assert.False(task.Error, task.Status);
            Assert.InRange((device.Now - DateTime.Now.AddMinutes(90)).TotalSeconds, -5, 5);
        }

        [Theory]
        [InlineData("xpert")]
        [InlineData("sdr")]
        public void GetSetup_CopiesTheDeviceFile(string kind)
        {
            DeviceTask task = NewTask(kind, EDeviceActions.GetSetup);
            // larger than one Modbus file (20000 bytes) and odd-sized
            var setup = new byte[45001];
            new Random(1).NextBytes(setup);
            File.WriteAllBytes(device.PathOf("device.setup"), setup);

            Execute(task, now);

            Assert.False(task.Error, task.Status);
            Assert.Equal(setup, File.ReadAllBytes(task.LocalFile));
        }

        [Theory]
        [InlineData("xpert")]
        [InlineData("sdr")]
        public void SendSetup_StoresTheFileOnTheDevice(string kind)
        {
            DeviceTask task = NewTask(kind, EDeviceActions.SendSetup);
            File.WriteAllText(task.LocalFile, "station=North Fork\r\ninterval=15\r\n");

            Execute(task, now);

            Assert.False(task.Error, task.Status);
            Assert.Equal(File.ReadAllBytes(task.LocalFile), File.ReadAllBytes(device.PathOf("device.setup")));
            // the Xpert path stops recording and reboots to load the new setup
            Assert.Equal(kind != "xpert", device.Recording);
            Assert.Equal(kind == "xpert" ? 1 : 0, device.Reboots);
        }

        [Fact]
        public void WrongDeviceID_EndsInErrorSayingNoAnswer()
        {
            DeviceTask task = NewTask("xpert", EDeviceActions.SyncTime);
            // The task still asks for ID 1, as the expected status text shows.
            device.DeviceID = 7;
            device.SetClock(now.AddHours(-5));

            Execute(task, now);

            Assert.True(task.Error);
            Assert.Contains("No answer from device ID 1", task.Status);
            // A clock still within a minute of 5 h behind shows that no time was written.
            Assert.InRange((device.Now - now.AddHours(-5)).TotalMinutes, -1, 1);
        }

        [Fact]
        public void Frames_AreCheckedAndDamagedOnesRejected()
        {
            // the standard example: read 10 registers from 0 of device 1
            byte[] rtu = ModbusFrame.Encode(EProtocols.RTU, new byte[] { 1, 3, 0, 0, 0, 10 });
            // The CRC is appended low byte first.
            Assert.Equal(new byte[] { 1, 3, 0, 0, 0, 10, 0xC5, 0xCD }, rtu);
            Assert.Equal(new byte[] { 1, 3, 0, 0, 0, 10 }, ReadFrame(EProtocols.RTU, rtu));
            // Flipping one bit of a data byte must make the CRC check fail.
            rtu[4] ^= 1;
            Assert.Throws<ModbusException>(() => ReadFrame(EProtocols.RTU, rtu));

            byte[] ascii = ModbusFrame.Encode(EProtocols.ASCII, new byte[] { 1, 3, 0, 0, 0, 1 });
            // LRC: 1+3+0+0+0+1 = 5, and its two's complement in one byte is 0xFB.
            Assert.Equal(":010300000001FB\r\n", System.Text.Encoding.ASCII.GetString(ascii));
            // The third byte becomes 10 instead of 00, so the LRC no longer matches.
            ascii[5] = (byte)'1';
            Assert.Throws<ModbusException>(() => ReadFrame(EProtocols.ASCII, ascii));
        }

        private static byte[] ReadFrame(EProtocols protocol, byte[] frame)
        {
            var stream = new MemoryStream(frame);
            // The callback serves exactly n bytes from the array, or null when fewer remain.
            return ModbusFrame.Read(protocol, true, n =>
            {
                var buf = new byte[n];
                return stream.Read(buf, 0, n) == n ? buf : null;
            });
        }
    }
}
