using System;

namespace AutoPoll
{
    /// <summary>
    /// Process transaction with a single logger
    /// </summary>
    [Serializable]
    class RadarTask : MonitorTask
    {

        #region Public Interface

        /// <summary>
        /// Fixed device type for every instance; code dispatching on DeviceType relies on this
        /// value.
        /// </summary>
        public override EDeviceTypes DeviceType
        {
            get { return EDeviceTypes.Radar; }
        }
       
        //--------------------------------------------------------------------------
        //
        /// <summary>
        /// Constructor base class
        /// </summary>
        public RadarTask(ScheduleEntry schedEntry)
            : base(schedEntry)
        {
        }
  
        #endregion // Public Interface

    }  // end RadarTask
}
