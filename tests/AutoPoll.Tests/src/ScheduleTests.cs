/*
 * These tests drive a ScheduleEntry's background thread with a probe task that records each run's
 * scheduled and actual start times. They check timing against interval boundaries, retry after
 * failure, statistics, Run Now and Stop cancelling a blocked run, including on an entry
 * round-tripped through BinaryFormatter. Two further tests call a real task's start and end time
 * rule through a subclass that exposes its protected members, using fixed dates and offsets. Each
 * threaded test stops the entry in a finally block so its thread does not outlive the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Xunit;
using static AutoPoll.Tests.TestSupport;

namespace AutoPoll.Tests
{
    /// <summary>
    /// ScheduleEntry's thread running a task: timing, retries, statistics, Run Now and Stop; and
    /// DeviceTask.GetStartTime's rules for the start of a download.
    /// </summary>
    public class ScheduleTests : TempDirTests
    {
        /// <summary>
        /// Records each run; fails while Fail is set; with Block set it waits for Cancel.
        /// </summary>
        [Serializable]
        private class ProbeTask : Task
        {
            /// <summary>
            /// Scheduled gets the time handed to ExecuteAction and Started gets the wall clock on
            /// entry, both appended together under a lock on Scheduled, so index i of each
            /// describes the same run.
            /// </summary>
            public readonly List<DateTime> Scheduled = new List<DateTime>();
            public readonly List<DateTime> Started = new List<DateTime>();
            public bool Fail;
            public bool Block;

            public ProbeTask(ScheduleEntry sched) : base(sched) { }

            protected override void ExecuteAction(DateTime dtScheduled)
            {
                lock (Scheduled)
                {
                    Scheduled.Add(dtScheduled);
                    Started.Add(DateTime.Now);
                }
                // Set before any failure or block; the first test expects BytesTransferred of 3,
                // the length of this array.
                lastData = new byte[] { 1, 2, 3 };
                // With Block set the run waits up to 10 s for cancelSignal, which Stop is expected
                // to raise; a timeout throws and fails the run.
                if (Block && !cancelSignal.WaitOne(10000, false))
                    throw new Exception("not cancelled");
                if (Fail)
                    throw new Exception("device did not answer");
                status = "OK";
            }
        }

        /// <summary>
        /// An enabled entry whose next boundary (interval from tick 0, plus offset) falls about
        /// 700 ms from now.
        /// </summary>
        private static ScheduleEntry NewEntry(out ProbeTask task, TimeSpan interval)
        {
            var entry = new ScheduleEntry();
            task = new ProbeTask(entry);
            entry.Task = task;
            entry.Name = "Probe";
            entry.Interval = interval;
            // Time is (now + 700 ms) mod interval, so boundary plus Time lands 700 ms ahead. For
            // example, with 30 s and now at 10 s into the interval, Time is 10.7 s; at 29.5 s it
            // wraps to 0.2 s, which is past the next boundary and is still 700 ms ahead.
            entry.Time = TimeSpan.FromTicks((DateTime.Now.Ticks + TimeSpan.FromMilliseconds(700).Ticks) % interval.Ticks);
            entry.Enabled = true;
            return entry;
        }

        [Fact]
        public void EnabledEntryRunsAtNextBoundaryPlusOffset()
        {
            ProbeTask task;
            TimeSpan interval = TimeSpan.FromSeconds(30);
            ScheduleEntry entry = NewEntry(out task, interval);
            DateTime started = DateTime.Now;
            entry.Start();
            try
            {
                // The extra 200 ms lets any further run be recorded before Single checks there was
                // only one.
                Assert.True(WaitFor(() => task.Stats.TotalAttempts == 1, 5000));
                Thread.Sleep(200);
            }
            finally
            {
                entry.Stop();
            }
            DateTime scheduled = task.Scheduled[0];
            Assert.Single(task.Scheduled);
            // The scheduled time sits Time past an interval boundary, which the modulo recovers.
            Assert.Equal(entry.Time.Ticks, scheduled.Ticks % interval.Ticks);
            Assert.InRange(scheduled, started, started.AddSeconds(1));
            // The wait's timeout is whole milliseconds, so the run may start just before.
            Assert.InRange(task.Started[0], scheduled.AddMilliseconds(-20), scheduled.AddSeconds(1));
            // One successful attempt, not retried.
            Assert.Equal(1, task.Stats.TotalSuccessful);
            Assert.Equal(0, task.Stats.TotalRetried);
            Assert.Equal(3, task.Stats.BytesTransferred);
            Assert.Equal(scheduled.ToString(), entry.LastTime);
        }

        [Fact]
        public void FailingTaskIsRetriedAfterDelayAndCountedOnce()
        {
            ProbeTask task;
            ScheduleEntry entry = NewEntry(out task, TimeSpan.FromSeconds(30));
            // One retry, at least 1 s after the failure, as asserted below; both runs still count
            // as one attempt.
            task.Fail = true;
            entry.Retries = 1;
            entry.RetryDelay = 1;
            entry.Start();
            try
            {
                // 6 s covers the 700 ms wait to the first run, the 1 s retry delay and both runs.
                Assert.True(WaitFor(() => task.Stats.TotalAttempts == 1, 6000));
            }
            finally
            {
                entry.Stop();
            }
            Assert.Equal(2, task.Started.Count);
            // The retry reuses the first attempt's scheduled time rather than taking a new one.
            Assert.Equal(task.Scheduled[0], task.Scheduled[1]);
            Assert.True(task.Started[1] - task.Started[0] >= TimeSpan.FromSeconds(1));
            Assert.Equal(1, task.Stats.TotalFailed);
            Assert.Equal(1, task.Stats.TotalRetried);
            Assert.True(entry.Error);
            Assert.Equal("device did not answer", entry.Status);
            // The error is cleared for the next run: Execute starts each run afresh.
            task.Fail = false;
            // Runs directly on the test thread, since the entry's thread has already been stopped.
            task.Execute(DateTime.Now);
            Assert.False(task.Error);
            Assert.False(task.IsExecuting);
        }

        [Fact]
        public void ExecuteNowRunsIdleEntryAndStopCancelsRunAndEndsThread()
        {
            // An entry as saved and opened again (BinaryFormatter, as the setup file).
            var saved = new ScheduleEntry();
            // Neither Interval nor Time is set, so after Start the thread only waits, which shows
            // as NextTime "None".
            saved.Task = new ProbeTask(saved);
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, saved);
            stream.Position = 0;
            var entry = (ScheduleEntry)new BinaryFormatter().Deserialize(stream);
            var task = (ProbeTask)entry.Task;
            // Deserialization must restore the task's back-reference to its own entry.
            Assert.Same(entry, task.Schedule);
            entry.Start();
            try
            {
                // ExecuteNow only signals the thread, so the thread must be running first.
                Assert.True(WaitFor(() => entry.IsRunning, 2000));
                entry.ExecuteNow();
                Assert.True(WaitFor(() => task.Stats.TotalAttempts == 1, 3000));
                Assert.Equal(1, task.Stats.TotalSuccessful);
                Assert.Equal("None", entry.NextTime);

                // The second run blocks on cancelSignal, and while it does NextTime reads
                // "Running".
                task.Block = true;
                entry.ExecuteNow();
                Assert.True(WaitFor(() => task.IsExecuting, 3000));
                Assert.Equal("Running", entry.NextTime);
            }
            finally
            {
                entry.Stop();
            }
            // Stop cancels the blocked run. WaitOne then returns true and Fail is clear, so that
            // run ends without an exception and counts as the second success.
            Assert.True(WaitFor(() => !entry.IsRunning, 3000));
            Assert.Equal(2, task.Stats.TotalAttempts);
            Assert.Equal(2, task.Stats.TotalSuccessful);
        }

        /// <summary>
        /// Exposes the protected start-time rule of a real task.
        /// </summary>
        private class StartTimeTask : XpertTask
        {
            public StartTimeTask(ScheduleEntry sched) : base(sched) { }
            /// <summary>
            /// These wrappers reach GetStartTime, GetEndTime and dtLastDownloadTime, which are
            /// protected.
            /// </summary>
            public DateTime Start(DateTime next) { return GetStartTime(next); }
            public DateTime End(DateTime next) { return GetEndTime(next); }
            public DateTime LastDownload { set { dtLastDownloadTime = value; } }
        }

        [Fact]
        public void SinceLastStartsAfterLastRowThenFallsBack()
        {
            var task = new StartTimeTask(new ScheduleEntry());
            var next = new DateTime(2026, 3, 10, 12, 0, 0);
            task.DownloadType = EDownloadTypes.SinceLast;
            // The results below show station time as local time plus LocalTimeOffset minutes: 60
            // here, so noon local is 13:00 at the station.
            task.LocalTimeOffset = 60;
            task.DownloadSpan = TimeSpan.FromHours(2);
            task.DownloadOutputFile = Path.Combine(dir, "out.csv");

            // The last row of the output file, plus one second.
            File.WriteAllText(task.DownloadOutputFile, "03/09/2026,08:00:00,M1,1,ft,G\r\n03/10/2026,09:30:00,M1,2,ft,G\r\n");
            // Rows in the file are already station time, so the last row's 09:30:00 only gains one
            // second.
            Assert.Equal(new DateTime(2026, 3, 10, 9, 30, 1), task.Start(next));

            // One file per download: the newest of base-delimiter-* files.
            task.OneFilePerDownload = true;
            task.DownloadOutputFile = Path.Combine(dir, "per.csv");
            File.WriteAllText(Path.Combine(dir, "per-20260309 - 080000.csv"), "03/09/2026,08:00:00,M1,1,ft,G\r\n");
            // The older file is back-dated an hour so the 20260310 file is the newest, and its
            // single row gives 07:00:01.
            File.SetLastWriteTime(Path.Combine(dir, "per-20260309 - 080000.csv"), DateTime.Now.AddHours(-1));
            File.WriteAllText(Path.Combine(dir, "per-20260310 - 080000.csv"), "03/10/2026,07:00:00,M1,1,ft,G\r\n");
            Assert.Equal(new DateTime(2026, 3, 10, 7, 0, 1), task.Start(next));

            // No usable file: the last successful download (scheduled time) in station time.
            task.OneFilePerDownload = false;
            task.DownloadOutputFile = Path.Combine(dir, "none.csv");
            // An empty file has no last row, so the rule falls back to the last download.
            File.WriteAllText(task.DownloadOutputFile, "");
            task.LastDownload = new DateTime(2026, 3, 10, 8, 0, 0);
            // 08:00 local is 09:00 at the station, plus one second.
            Assert.Equal(new DateTime(2026, 3, 10, 9, 0, 1), task.Start(next));

            // Nothing remembered: the Limit span back from the station's time, else the whole log.
            task.LastDownload = new DateTime(0);
            task.Limit = true;
            // 12:00 local is 13:00 at the station; minus the 2 h span this gives 11:00, with no
            // added second.
            Assert.Equal(new DateTime(2026, 3, 10, 11, 0, 0), task.Start(next));
            task.Limit = false;
            // Without Limit the start is the fixed 2000-01-01, which takes the whole log; the end
            // stays at the station's 13:00.
            Assert.Equal(new DateTime(2000, 1, 1), task.Start(next));
            Assert.Equal(new DateTime(2026, 3, 10, 13, 0, 0), task.End(next));
        }

        [Fact]
        public void RecentSpanAndYesterdayStartsInStationTime()
        {
            var task = new StartTimeTask(new ScheduleEntry());
            task.DownloadSpan = TimeSpan.FromHours(1);
            // With -60 the station is an hour behind: 12:00 local is 11:00 there, and minus the 1
            // h span plus one second this gives 10:00:01.
            task.LocalTimeOffset = -60;

            task.DownloadType = EDownloadTypes.RecentSpan;
            Assert.Equal(new DateTime(2026, 3, 10, 10, 0, 1), task.Start(new DateTime(2026, 3, 10, 12, 0, 0)));

            // Local 00:30 is 23:30 of the 9th at the station, so yesterday is the 8th.
            task.DownloadType = EDownloadTypes.Yesterday;
            var next = new DateTime(2026, 3, 10, 0, 30, 0);
            Assert.Equal(new DateTime(2026, 3, 8), task.Start(next));
            // Yesterday covers the whole station day before, from 00:00:00 to 23:59:59 of the 8th.
            Assert.Equal(new DateTime(2026, 3, 8, 23, 59, 59), task.End(next));
        }
    }
}
