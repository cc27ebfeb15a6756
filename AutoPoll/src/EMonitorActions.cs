namespace AutoPoll
{
    /// <summary>
    /// Actions of the monitor-family tasks: the five EDeviceActions, same names and values, then
    /// the monitor-only ones.
    /// </summary>
    public enum EMonitorActions
    {
        DownloadLog,
        SyncTime,
        GetSetup,
        SendSetup,
        Capture,
        UpdateRolloverTime
    }
}
