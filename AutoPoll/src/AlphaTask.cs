/*
 * Configures an XpertTask for a device type the caller chooses. It builds the download CSV path
 * and three st0 capture paths from the default download directory plus the type's name, and it
 * replaces the base log, local and remote file names.
 */
using System;

namespace AutoPoll
{
    [Serializable]
    public class AlphaTask : XpertTask
    {
        #region fields

        protected EDeviceTypes deviceType;

        #endregion

        #region properties

        public override EDeviceTypes DeviceType => deviceType;

        #endregion

        public AlphaTask(ScheduleEntry schedEntry, EDeviceTypes type)
            : base(schedEntry)
        {
            // This must be set before the path lines below, because DeviceType reads this field to
            // get the name.
            deviceType = type;

            dlOutputFile = APRegistry.DefaultDownloadDir + DeviceTypes.GetName(DeviceType) + ".csv";
            st0.AlarmTxCaptureFile = APRegistry.DefaultDownloadDir + DeviceTypes.GetName(DeviceType) + "Alarms.txt";
            st0.ForcedTxCaptureFile = APRegistry.DefaultDownloadDir + DeviceTypes.GetName(DeviceType) + "Forced.txt";
            st0.CommandResponseCaptureFile = APRegistry.DefaultDownloadDir + DeviceTypes.GetName(DeviceType) + "Commands.txt";

            logFile = "data.log";
            localFile = "8310.ett";
            remoteFile = "8310.ett";
        }

    }
}
