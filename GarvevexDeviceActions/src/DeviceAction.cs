using System;
using System.Threading;

namespace Garvevex.DeviceActions
{
    /// <summary>
    /// Common state of every device action: a worker thread runs the action, the busy flag is
    /// raised by Start() before the thread starts and dropped when it ends, and an exception
    /// thrown by the action becomes Error/Status.
    /// </summary>
    public abstract class DeviceAction
    {
        protected bool cancel;
        protected bool error;
        protected string status = "";
        private volatile bool busy;

        protected DeviceAction()
        {
            InitStateVars();
        }

        public bool Error
        {
            get { return error; }
        }

        public string Status
        {
            get { return status; }
        }

        protected bool Busy
        {
            get { return busy; }
        }

        /// <summary>
        /// Clears the cancel, error and status state; the action's parameters are kept.
        /// </summary>
        protected void InitStateVars()
        {
            cancel = false;
            error = false;
            status = "";
        }

        public virtual void Cancel()
        {
            cancel = true;
        }

        /// <summary>
        /// Runs the action on its own thread; the busy flag is already set when Start returns.
        /// </summary>
        public void Start()
        {
            InitStateVars();
            busy = true;
            var thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Run()
        {
            try
            {
                Execute();
            }
            catch (Exception e)
            {
                error = true;
                status = e.Message;
            }
            finally
            {
                busy = false;
            }
        }

        protected abstract void Execute();
    }

    public abstract class LogDownload : DeviceAction
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string LogFile { get; set; }
        public string OutputFile { get; set; }
        public bool SeparateDateTime { get; set; }

        public bool IsDownloading
        {
            get { return Busy; }
        }

        public abstract int CurrentPacket { get; }

        protected abstract void Download();

        protected override void Execute()
        {
            Download();
        }
    }

    /// <summary>
    /// A file moved between this machine (LocalFile) and the device (RemoteFile).
    /// </summary>
    public abstract class FileTransfer : DeviceAction
    {
        protected string localFile;
        protected string remoteFile;

        public string LocalFile
        {
            get { return localFile; }
            set { localFile = value; }
        }

        public string RemoteFile
        {
            get { return remoteFile; }
            set { remoteFile = value; }
        }

        public abstract int CurrentPacket { get; }
        public abstract int TotalPackets { get; }
    }

    public abstract class FileGet : FileTransfer
    {
        public bool IsGetting
        {
            get { return Busy; }
        }

        protected abstract void GetFile();

        protected override void Execute()
        {
            GetFile();
        }
    }

    public abstract class FileSend : FileTransfer
    {
        public bool IsSending
        {
            get { return Busy; }
        }

        protected abstract void SendFile();

        protected override void Execute()
        {
            SendFile();
        }
    }

    public abstract class TimeSync : DeviceAction
    {
        public TimeSpan LocalTimeOffset { get; set; }

        public bool IsSyncing
        {
            get { return Busy; }
        }

        protected abstract void Sync();

        protected override void Execute()
        {
            Sync();
        }
    }
}
