using System;

namespace AutoPoll
{
    /// <summary>
    /// Bubbler logger: a monitor-family task with its own device type.
    /// </summary>
    [Serializable]
    public class BubblerTask : MonitorTask
    {
        public override EDeviceTypes DeviceType
        {
            get { return EDeviceTypes.Bubbler; }
        }

        public BubblerTask(ScheduleEntry schedEntry)
            : base(schedEntry)
        {
        }
    }
}
