/*
 * Describes a Satlink3 device to the XLinkTask base: its device type, its one protocol name, the
 * download-content choices and a group field count of 32.
 */
using System;

using Garvevex.Monitor;

namespace AutoPoll
{
    [Serializable]
    public class Satlink3Task : XLinkTask
    {
        public override EDeviceTypes DeviceType { get { return EDeviceTypes.Satlink3; } }

        /// <summary>
        /// The single entry is the enum name as a string, not the enum value itself.
        /// </summary>
        public override object[] GetProtocols()
        {
            return new object[] { EProtocols.Monitor.ToString() };
        }

        /// <summary>
        /// Two whole-log choices come first, then one entry per measurement, so index 2 holds M1
        /// and index 33 holds M32.
        /// </summary>
        public override object[] GetCmdLineDownloadContents()
        {
            return new object[] {
				"All Data",
				"All Measurements (No Events)",
				"Measurement M1 Only",
				"Measurement M2 Only",
				"Measurement M3 Only",
				"Measurement M4 Only",
				"Measurement M5 Only",
				"Measurement M6 Only",
				"Measurement M7 Only",
				"Measurement M8 Only",
				"Measurement M9 Only",
				"Measurement M10 Only",
				"Measurement M11 Only",
				"Measurement M12 Only",
				"Measurement M13 Only",
				"Measurement M14 Only",
				"Measurement M15 Only",
				"Measurement M16 Only",
				"Measurement M17 Only",
				"Measurement M18 Only",
				"Measurement M19 Only",
				"Measurement M20 Only",
				"Measurement M21 Only",
				"Measurement M22 Only",
				"Measurement M23 Only",
				"Measurement M24 Only",
				"Measurement M25 Only",
				"Measurement M26 Only",
				"Measurement M27 Only",
				"Measurement M28 Only",
				"Measurement M29 Only",
				"Measurement M30 Only",
				"Measurement M31 Only",
				"Measurement M32 Only",
			};
        }

        /// <summary>
        /// Matches the 32 per-measurement entries listed above, so changing one count without the
        /// other leaves them out of step.
        /// </summary>
        protected override int GetNumGroupFields()
        {
            return 32;
        }
        /// <summary>
        /// Passes the schedule entry straight to the base, and this class declares no fields of its
        /// own.
        /// </summary>
        public Satlink3Task(ScheduleEntry schedEntry) : base(schedEntry) { }
    }
}
