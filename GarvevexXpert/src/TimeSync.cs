/*
 * Sets the device clock from the local clock plus LocalTimeOffset by sending a time command and
 * then a date command over the command line. Each command counts as done once its echo is read
 * back. If either one fails, error is set and status names the failed command.
 */
#region

using System;
using System.Threading;
using Garvevex.DeviceActions;
using Garvevex.SerialComm;

#endregion

namespace Garvevex.Xpert
{
    public class TimeSync : DeviceActions.TimeSync
    {
        protected CommandLine cl;
        protected SerialPort port;

        public TimeSync(SerialPort port)
        {
            this.port = port;
            cl = new CommandLine(port);
        }

        public override void Cancel()
        {
            base.Cancel();
            if (cl != null)
            {
                cl.Cancel = true;
            }
        }

        protected override void Sync()
        {
            // Wait until the minute has rolled over if it is about to
            while (DateTime.Now.Second >= 56)
                Thread.Sleep(100);
            // Cancel is checked only after the wait, which lasts at most about four seconds.
            if (cancel)
                return;

            // Computed once, after the wait, so the time and the date both come from the same
            // instant and there is a few seconds' margin before the minute changes.
            DateTime sysTime = DateTime.Now + LocalTimeOffset;

            System.Diagnostics.Trace.WriteLine("Setting system time to " + sysTime.ToString());

            // Set the time on the Xpert
            string strTimeCmd = string.Format("time {0}:{1}:{2}",
                                              sysTime.Hour.ToString("00"),
                                              sysTime.Minute.ToString("00"),
                                              sysTime.Second.ToString("00"));

            // CommandNoResponse checks only the echo, so success means the device received the
            // text, not that it accepted the time.
            if (cl.CommandNoResponse(strTimeCmd))
            {
                // Set the date on the Xpert
                string strDateCmd = string.Format("date {0}-{1}-{2}",
                                                  sysTime.Month.ToString("00"),
                                                  sysTime.Day.ToString("00"),
                                                  sysTime.Year.ToString("00"));
                Thread.Sleep(100);
                // The date goes out as month-day-year. ToString("00") pads to at least two digits,
                // so a four-digit year is sent in full.
                if (!cl.CommandNoResponse(strDateCmd))
                {
                    error = true;
                    status = "Date command failed";
                }
            }
            else
            {
                error = true;
                status = "Time command failed";
            }
        }
    }
}
