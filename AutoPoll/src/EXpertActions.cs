/*
 * Lists five named actions, valued 0 to 4 by declaration order.
 */
namespace AutoPoll
{
    public enum EXpertActions
    {
        /// <summary>
        /// Inserting or reordering members shifts these underlying integer values.
        /// </summary>
        DownloadLog,
        SyncTime,
        GetSetup,
        SendSetup,
        Capture
    }
}
