namespace AutoPoll
{
    /// <summary>
    /// Device type of a task. Saved tasks keep the value (AlphaTask stores it), so members are only
    /// ever added at the end. The names serve as file-name stems and TypeID, so they hold no
    /// characters a file name cannot.
    /// </summary>
    public enum EDeviceTypes
    {
        Xpert,
        Alpha1,
        Alpha2,
        Satlink,
        Satlink3,
        SDR,
        WaterMonitor,
        DitchMaster,
        Radar,
        Bubbler
    }

    public static class DeviceTypes
    {
        /// <summary>
        /// The type's name, used for default output file names and as the task's TypeID.
        /// </summary>
        public static string GetName(EDeviceTypes type)
        {
            return type.ToString();
        }
    }
}
