using System;
using System.Windows.Forms;
using System.Deployment.Application;

namespace AutoPoll
{
    /// <summary>
    /// The sensor data reader for DitchMaster
    /// </summary>
    [Serializable]
    public class DitchMasterTask : SDRTask
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="schedEntry">the schedule entry related to this task</param>
        public DitchMasterTask(ScheduleEntry schedEntry)
            : base(schedEntry)
        {
        }

        /// <summary>
        /// The device type.
        /// </summary>
        public override EDeviceTypes DeviceType { get { return EDeviceTypes.DitchMaster; } }
    }
}
