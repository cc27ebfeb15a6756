using System;

namespace AutoPoll
{
    /// <summary>
    /// Base of the XLink loggers (Satlink3Task). Their jobs, Hydromet Cloud capture and group
    /// format are those of MonitorTask.
    /// </summary>
    [Serializable]
    public abstract class XLinkTask : MonitorTask
    {
        public XLinkTask(ScheduleEntry schedEntry)
            : base(schedEntry)
        {
        }
    }
}
