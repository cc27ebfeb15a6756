using System;
using System.Threading;
using System.Runtime.Serialization;

namespace AutoPoll
{
    /// <summary>
    /// Base of every job a schedule entry runs. A new entry holds a plain Task, which does
    /// nothing until a device task replaces it. Execute runs one action on the entry's thread;
    /// Cancel asks a running action to stop, and the action polls the cancel signal.
    /// </summary>
    [Serializable]
    public class Task
    {
        protected ScheduleEntry sched;
        protected TaskStats stats;

        [NonSerialized]
        protected bool error;
        [NonSerialized]
        protected string status;
        [NonSerialized]
        protected byte[] lastData;
        [NonSerialized]
        protected ManualResetEvent cancelSignal;
        [NonSerialized]
        protected bool executing;

        public Task(ScheduleEntry schedEntry)
        {
            sched = schedEntry;
            stats = new TaskStats();
            InitRuntimeFields();
        }

        public ScheduleEntry Schedule
        {
            get { return sched; }
            set { sched = value; }
        }
        public string Name
        {
            get { return sched != null ? sched.Name : ""; }
        }
        public virtual string TypeID
        {
            get { return "None"; }
        }
        public virtual string ActionID
        {
            get { return "None"; }
        }
        public virtual bool IsContinuous
        {
            get { return false; }
        }
        /// <summary>
        /// Text of the entry's extra context menu item; "" means no item.
        /// </summary>
        public virtual string ContextMenuItemText
        {
            get { return ""; }
        }
        public bool IsExecuting
        {
            get { return executing; }
        }
        public bool IsCanceled
        {
            get { return cancelSignal.WaitOne(0, false); }
        }
        public bool Error
        {
            get { return error; }
            set { error = value; }
        }
        public string Status
        {
            get { return status; }
        }
        public byte[] LastData
        {
            get { return lastData; }
        }
        public TaskStats Stats
        {
            get { return stats; }
        }

        /// <summary>
        /// Runs one action. The cancel signal and error are cleared first, since a capture sets the
        /// signal when it ends and the action methods skip their work while error is set. An
        /// exception from the action becomes Error and Status.
        /// </summary>
        public void Execute(DateTime dtScheduled)
        {
            cancelSignal.Reset();
            error = false;
            status = "Starting...";
            executing = true;
            try
            {
                ExecuteAction(dtScheduled);
            }
            catch (Exception ex)
            {
                error = true;
                status = ex.Message;
                lastData = new byte[0];
            }
            finally
            {
                executing = false;
            }
        }

        public void Cancel()
        {
            status = "Cancelling...";
            cancelSignal.Set();
        }

        protected virtual void ExecuteAction(DateTime dtScheduled)
        {
            status = "No task assigned";
        }

        private void InitRuntimeFields()
        {
            error = false;
            status = "Ok";
            lastData = new byte[0];
            cancelSignal = new ManualResetEvent(false);
            executing = false;
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext sc)
        {
            InitRuntimeFields();
        }

        // sched is left alone here: ScheduleEntry's own OnDeserialized sets it, in either order.
        [OnDeserialized]
        private void OnDeserialized(StreamingContext sc)
        {
            if (stats == null)
                stats = new TaskStats();
        }
    }
}
