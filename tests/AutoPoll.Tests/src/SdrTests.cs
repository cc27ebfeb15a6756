using System;
using System.Collections;
using System.IO;
using System.Linq;
using DeviceStandIn;
using Garvevex.SDR;
using Garvevex.SerialComm;
using Xunit;
using static AutoPoll.Tests.TestSupport;

namespace AutoPoll.Tests
{
    /// <summary>
    /// SDR and DitchMaster entries over TCP/IP (SCP) against the stand-in: log download to Flat and
    /// Group CSV, time sync, setup get and send, the refused setup; LogConvert's handling of
    /// unused and bad entries; the SDRPoll setup import.
    /// </summary>
    public class SdrTests : TempDirTests
    {
        /// <summary>
        /// One reference time shared by the seeded rows, Execute's scheduled time and the expected
        /// stamps.
        /// </summary>
        private readonly DateTime now = DateTime.Now;
        /// <summary>
        /// The task of a new schedule entry, reaching the stand-in over TCP/IP as the task dialog
        /// sets it (its IP port, internal to AutoPoll, set here by reflection).
        /// </summary>
        private T NewTask<T>(Func<ScheduleEntry, T> create, EDeviceActions action) where T : SDRTask
        {
            // The entry is made first because the task's constructor takes it; it is tied back
            // through entry.Task below.
            var entry = new ScheduleEntry();
            T task = create(entry);
            // The task's SerialPortIP is a non-public field, fetched by reflection and pointed at
            // the loopback listener.
            SerialPortIP portIP = TestSupport.PortIP(task);
            portIP.IPAddress = "127.0.0.1";
            portIP.IPPort = listener.Port;
            entry.Task = task;
            entry.Name = "SDR";
            task.Action = (int)action;
            // TCPIP selects portIP among the task's ports; without it the address set above would
            // not be used.
            task.Connection = EConnections.TCPIP;
            task.DownloadOutputFile = Path.Combine(dir, "sdr.csv");
            return task;
        }

        private SDRTask NewTask(EDeviceActions action)
        {
            return NewTask(e => new SDRTask(e), action);
        }

        [Fact]
        public void DownloadLog_FlatCsvHoldsTheSpansMeasurements()
        {
            // Within a 2 h span the 3 h row drops out. The POWERUP_RESET row carries NaN and no
            // units or quality, and it is absent from the expected Flat output.
            StartStandIn("sdr", "sdr",
                Stamp(now.AddHours(-3)) + ",STAGE,1.5,ft,G",
                Stamp(now.AddMinutes(-90)) + ",Stage,1.25,ft,G",
                Stamp(now.AddMinutes(-90)) + ",BATTERY_VOLTAGE,12.75,volts,B",
                Stamp(now.AddMinutes(-60)) + ",POWERUP_RESET,NaN,,",
                Stamp(now.AddMinutes(-30)) + ",DISCHARGE,3.14159,cfs,G");
            SDRTask task = NewTask(EDeviceActions.DownloadLog);
            task.DownloadType = EDownloadTypes.RecentSpan;
            task.DownloadSpan = TimeSpan.FromHours(2);
            // Values are rounded to 3 decimals: 1.25 becomes 1.250 and 3.14159 becomes 3.142.
            task.RightDigits = 3;

            Execute(task, now);

            Assert.False(task.Error, task.Status);
            Assert.Equal("OK", task.Status);
            Assert.Equal(new[]
            {
                Stamp(now.AddMinutes(-90)) + ",Stage,1.250,ft,Good",
                Stamp(now.AddMinutes(-90)) + ",BATTERY_VOLTAGE,12.750,volts,Bad",
                Stamp(now.AddMinutes(-30)) + ",DISCHARGE,3.142,cfs,Good",
            }, File.ReadAllLines(task.DownloadOutputFile));
            // Whatever binary the download used is gone once the CSV is written.
            Assert.False(File.Exists(task.DownloadOutputFile + ".bin"));
        }

        [Fact]
        public void DownloadLog_DitchMasterGroupCsvPlacesDualSensorAndEvents()
        {
            // Two time stamps: the first has two levels and a GATE_MOVING event, the second a
            // ditch level and the battery.
            StartStandIn("ditchmaster", "ditchmaster",
                Stamp(now.AddMinutes(-50)) + ",DITCH_LEVEL,2.54,ft,G",
                Stamp(now.AddMinutes(-50)) + ",CANAL_LEVEL,4,ft,G",
                Stamp(now.AddMinutes(-50)) + ",GATE_MOVING,NaN,,",
                Stamp(now.AddMinutes(-20)) + ",DITCH_LEVEL,2.61,ft,B",
                Stamp(now.AddMinutes(-20)) + ",BATTERY_VOLTAGE,12.5,volts,G");
            DitchMasterTask task = NewTask(e => new DitchMasterTask(e), EDeviceActions.DownloadLog);
            task.DownloadType = EDownloadTypes.WholeLog;
            // Group layout with both measurements and events, dual sensor on, 1 decimal: 2.54
            // becomes 2.5, 4 becomes 4.0 and 2.61 becomes 2.6.
            task.DownloadFormat = EDownloadFormats.Group;
            task.Content = EDownloadContents.Both;
            task.DualSensorEnabled = true;
            task.RightDigits = 1;

            Execute(task, now);

            Assert.False(task.Error, task.Status);
            // 25 fields follow the stamp, all empty unless a row fills them.
            string[] first = new string[25], second = new string[25];
            for (int i = 0; i < 25; i++)
                first[i] = second[i] = "";
            // As the expected rows place them: DITCH_LEVEL value, units and quality in fields 0 to
            // 2, BATTERY_VOLTAGE in 12 to 14, CANAL_LEVEL in 18 to 20, and the event name in field
            // 24.
            first[0] = "2.5"; first[1] = "ft"; first[2] = "Good";
            first[18] = "4.0"; first[19] = "ft"; first[20] = "Good";
            first[24] = "GATE_MOVING";
            second[0] = "2.6"; second[1] = "ft"; second[2] = "Bad";
            second[12] = "12.5"; second[13] = "volts"; second[14] = "Good";
            // One row per distinct time: the 50 min readings and event merge into the first row,
            // the 20 min ones into the second.
            Assert.Equal(new[]
            {
                Stamp(now.AddMinutes(-50)) + "," + string.Join(",", first),
                Stamp(now.AddMinutes(-20)) + "," + string.Join(",", second),
            }, File.ReadAllLines(task.DownloadOutputFile));
            Assert.False(File.Exists(task.DownloadOutputFile + ".bin"));
        }

        [Fact]
        public void SyncTime_SetsTheDeviceClockWithTheLocalOffset()
        {
            Device device = StartStandIn("sdr", "sdr");
            device.SetClock(now.AddHours(-5));
            SDRTask task = NewTask(EDeviceActions.SyncTime);
            // A negative offset: the clock should end 1 h behind local time, within 5 s.
            task.LocalTimeOffset = -60;

            Execute(task, now);

            Assert.False(task.Error, task.Status);
            Assert.InRange((device.Now - DateTime.Now.AddMinutes(-60)).TotalSeconds, -5, 5);
        }

        [Fact]
        public void GetSetup_SavesTheDeviceSetup()
        {
            Device device = StartStandIn("sdr", "sdr");
            File.WriteAllText(device.PathOf("setup.txt"), "SITE=North\r\nRATE=15\r\n");
            SDRTask task = NewTask(EDeviceActions.GetSetup);
            task.LocalFile = Path.Combine(dir, "got.txt");

            Execute(task, now);

            Assert.False(task.Error, task.Status);
            Assert.Equal("SITE=North\r\nRATE=15\r\n", File.ReadAllText(task.LocalFile));
        }

        [Theory]
        [InlineData("RATE=60\r\n", false, "OK", "RATE=60\r\n")]
        [InlineData("", true, "SDR rejected the setup file.", "RATE=15\r\n")]
        public void SendSetup_StoresAValidSetupAndReportsARejectedOne(string setup, bool error, string status, string stored)
        {
            Device device = StartStandIn("sdr", "sdr");
            File.WriteAllText(device.PathOf("setup.txt"), "RATE=15\r\n");
            SDRTask task = NewTask(EDeviceActions.SendSetup);
            task.LocalFile = Path.Combine(dir, "send.txt");
            File.WriteAllText(task.LocalFile, setup);

            Execute(task, now);

            Assert.Equal(error, task.Error);
            Assert.Equal(status, task.Status);
            Assert.Equal(stored, File.ReadAllText(device.PathOf("setup.txt")));
        }

        // One 32-byte entry as LogEntry.cs lays it out: time, type, value, quality, units, name.
        private static byte[] Entry(uint seconds, ushort type, float value)
        {
            // Bytes 0 to 3 hold the seconds, 4 and 5 the type, 6 to 9 the float, 10 the quality G
            // and 11 to 12 the units ft; the rest stays zero.
            byte[] e = new byte[32];
            byte[] v = BitConverter.GetBytes(value);
            // BitConverter gives host order, so on a little-endian host the reverse makes the
            // float most-significant-byte first, like the seconds and type.
            Array.Reverse(v);
            for (int i = 0; i < 4; i++)
            {
                // i = 0 takes bits 24 to 31. 86400 = 0x00015180 becomes 00 01 51 80.
                e[i] = (byte)(seconds >> (24 - 8 * i));
                e[6 + i] = v[i];
            }
            e[4] = (byte)(type >> 8);
            e[5] = (byte)type;
            e[10] = (byte)'G';
            e[11] = (byte)'f';
            e[12] = (byte)'t';
            return e;
        }

        private LogConvert Convert(params byte[][] entries)
        {
            // Flat output with 2 decimals and no append; the entries are written back to back as
            // in.bin, then the converter runs on its own thread.
            var converter = new LogConvert();
            converter.InputFileName = Path.Combine(dir, "in.bin");
            converter.OutputFileName = Path.Combine(dir, "out.csv");
            converter.Format = EExportFormats.Flat;
            converter.RightDigits = 2;
            File.WriteAllBytes(converter.InputFileName, entries.SelectMany(e => e).ToArray());
            converter.Start();
            // Polls IsConverting for up to 60 s; the converter is returned so its Error and
            // ErrorDescription can be checked.
            Assert.True(TestSupport.WaitFor(() => !converter.IsConverting, 60000));
            return converter;
        }

        [Fact]
        public void LogConvert_SkipsErasedEntriesAndFailsOnUnknownTypes()
        {
            // A 32-byte entry of all 0xFF, the erased pattern.
            byte[] erased = Enumerable.Repeat((byte)0xFF, 32).ToArray();
            // Append is off, so the second conversion replaces the first one's file.
            Convert(Entry(86400, (ushort)ELogEntryTypes.STAGE, 1.5f));
            // Only the STAGE entry gives a line: the 0xFF entry before it and the zeroed entry
            // after it give none.
            LogConvert ok = Convert(erased, Entry(86400, (ushort)ELogEntryTypes.STAGE, 1.5f), new byte[32]);
            Assert.False(ok.Error, ok.ErrorDescription);
            // 86400 s after the epoch is one day in, 00:00:00; 1.5 with 2 decimals is 1.50, and G
            // becomes Good.
            Assert.Equal(new[] { "01/02/1970,00:00:00,STAGE,1.50,ft,Good" }, File.ReadAllLines(ok.OutputFileName));

            // Type 0x0199 is not a known entry type, so the conversion ends in Error, with the
            // exception name in the description.
            LogConvert bad = Convert(Entry(86400, 0x0199, 1.5f));
            Assert.True(bad.Error);
            Assert.Contains("LogEntryTypeException", bad.ErrorDescription);
        }

        private static void Record(BinaryWriter w, string name, int port, int retries, string output, int mask, int offset)
        {
            // The import reads the fields in this order. The asserts tie the 1 h ticks to
            // Interval, the 3 to RightDigits and the last int to LocalTimeOffset.
            w.Write(name);
            w.Write(port);
            w.Write("127.0.0.1");
            w.Write(5000);
            w.Write(true);
            w.Write(TimeSpan.FromMinutes(5).Ticks);
            w.Write(TimeSpan.FromHours(1).Ticks);
            w.Write(retries);
            w.Write((int)EDownloadTypes.SinceLast);
            w.Write(TimeSpan.FromHours(6).Ticks);
            w.Write(output);
            w.Write((int)EDownloadFormats.Flat);
            w.Write(3);
            w.Write(mask);
            w.Write(offset);
        }

        [Fact]
        public void LoadSDRPollSetupFile_BuildsAnEntryPerRecord()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The version number heads the stream; it is read back below before the stream goes to
            // the loader.
            w.Write(2);
            Record(w, "River", 20, 0, "river.csv", 0, -60);
            Record(w, "Ditch", 2, 3, "ditch.csv", 2, 0);
            // Rewinds so the version and both records are read from the start.
            ms.Position = 0;

            var imported = new ArrayList();
            int version = new BinaryReader(ms).ReadInt32();
            // Reads from the stream's current position, just past the version, and adds a
            // ContextEntry per record to imported.
            SDRTask.LoadSDRPollSetupFile(imported, version, ms);

            Assert.Equal(2, imported.Count);
            ScheduleEntry river = ((ContextEntry)imported[0]).sched, ditch = ((ContextEntry)imported[1]).sched;
            Assert.IsType<SDRTask>(river.Task);
            // The second record, with mask 2 and port 2, comes back as a DitchMasterTask over a
            // Direct connection, as asserted.
            Assert.IsType<DitchMasterTask>(ditch.Task);
            Assert.Equal("River", river.Name);
            Assert.True(river.Enabled);
            Assert.Equal(TimeSpan.FromHours(1), river.Interval);
            Assert.Equal(0, river.Retries);
            // Written as 3 retries and expected back as 2.
            Assert.Equal(2, ditch.Retries);
            var task = (SDRTask)river.Task;
            Assert.Equal(EConnections.TCPIP, task.Connection);
            Assert.Equal(EConnections.Direct, ((SDRTask)ditch.Task).Connection);
            Assert.Equal((int)EDeviceActions.DownloadLog, task.Action);
            Assert.Equal("river.csv", task.DownloadOutputFile);
            Assert.Equal(3, task.RightDigits);
            Assert.Equal(-60, task.LocalTimeOffset);
        }
    }
}
