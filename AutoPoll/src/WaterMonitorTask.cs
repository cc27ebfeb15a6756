using System;

namespace AutoPoll
{
    /// <summary>
    /// The sensor data reader for WaterMonitor
    /// </summary>
    [Serializable]
    public class WaterMonitorTask : SDRTask
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="schedEntry">the schedule entry related to this task</param>
        public WaterMonitorTask(ScheduleEntry schedEntry)
            : base(schedEntry)
        {
        }

        /// <summary>
        /// The device type.
        /// </summary>
        public override EDeviceTypes DeviceType { get { return EDeviceTypes.WaterMonitor; } }
    }
}
