/*
 * Shows a fixed-size dialog whose Load handler copies a ScheduleEntry's schedule values into the
 * schedule group and whose OK click copies them back. The OK button's DialogResult closes the form
 * once the click handlers have run, and Cancel leaves the entry untouched. Derived dialogs add
 * controls and override OnFormLoad and OnOk; MonitorTaskDlg calls the base versions first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AutoPoll
{
    /// <summary>
    /// Base of the task dialogs: the schedule group (enabled, name, time, interval, retry delay,
    /// retries) and OK/Cancel. OK writes the schedule values into the entry; derived dialogs
    /// override OnOk to write their task. Time and interval are shown as times of day; an
    /// interval of 00:00:00 (or a whole day, which shows so) means 24 hours.
    /// </summary>
    public class TaskDlg : Form
    {
        protected ScheduleEntry sched;

        protected GroupBox gbSchedule;
        protected CheckBox checkEnabled;
        protected Label lblName;
        protected TextBox textName;
        protected Label lblTime;
        protected DateTimePicker dtpTime;
        protected Label lblInterval;
        protected DateTimePicker dtpInterval;
        protected Label lblDelay;
        protected TextBox textDelay;
        protected Label lblRetries;
        protected TextBox textRetries;
        protected Button btnOk;
        protected Button btnCancel;

        /// <summary>
        /// Edits land in a new entry that belongs to this dialog.
        /// </summary>
        public TaskDlg()
            : this(new ScheduleEntry())
        {
        }

        public TaskDlg(ScheduleEntry sched)
        {
            this.sched = sched;
            InitializeComponent();
            Load += new EventHandler(OnFormLoad);
            btnOk.Click += new EventHandler(OnOk);
        }

        private void InitializeComponent()
        {
            gbSchedule = new GroupBox();
            checkEnabled = new CheckBox();
            lblName = new Label();
            textName = new TextBox();
            lblTime = new Label();
            dtpTime = new DateTimePicker();
            lblInterval = new Label();
            dtpInterval = new DateTimePicker();
            lblDelay = new Label();
            textDelay = new TextBox();
            lblRetries = new Label();
            textRetries = new TextBox();
            btnOk = new Button();
            btnCancel = new Button();
            gbSchedule.SuspendLayout();
            SuspendLayout();

            checkEnabled.AutoSize = true;
            checkEnabled.Location = new Point(69, 22);
            checkEnabled.Name = "checkEnabled";
            checkEnabled.Text = "Enabled";
            lblName.AutoSize = true;
            lblName.Location = new Point(25, 53);
            lblName.Text = "Name:";
            textName.Location = new Point(69, 47);
            textName.Size = new Size(106, 20);
            textName.Name = "textName";
            lblTime.AutoSize = true;
            lblTime.Location = new Point(30, 77);
            lblTime.Text = "Time:";
            dtpTime.Location = new Point(69, 73);
            dtpTime.Name = "dtpTime";
            lblInterval.AutoSize = true;
            lblInterval.Location = new Point(18, 103);
            lblInterval.Text = "Interval:";
            dtpInterval.Location = new Point(69, 99);
            dtpInterval.Name = "dtpInterval";
            foreach (DateTimePicker dtp in new DateTimePicker[] { dtpTime, dtpInterval })
            {
                dtp.Format = DateTimePickerFormat.Custom;
                dtp.CustomFormat = "HH:mm:ss";
                dtp.ShowUpDown = true;
                dtp.Size = new Size(75, 20);
            }
            lblDelay.AutoSize = true;
            lblDelay.Location = new Point(5, 128);
            lblDelay.Text = "Delay (s):";
            textDelay.Location = new Point(69, 125);
            textDelay.Size = new Size(40, 20);
            textDelay.Name = "textDelay";
            lblRetries.AutoSize = true;
            lblRetries.Location = new Point(20, 151);
            lblRetries.Text = "Retries:";
            textRetries.Location = new Point(69, 148);
            textRetries.Size = new Size(40, 20);
            textRetries.Name = "textRetries";

            gbSchedule.Controls.Add(checkEnabled);
            gbSchedule.Controls.Add(lblName);
            gbSchedule.Controls.Add(textName);
            gbSchedule.Controls.Add(lblTime);
            gbSchedule.Controls.Add(dtpTime);
            gbSchedule.Controls.Add(lblInterval);
            gbSchedule.Controls.Add(dtpInterval);
            gbSchedule.Controls.Add(lblDelay);
            gbSchedule.Controls.Add(textDelay);
            gbSchedule.Controls.Add(lblRetries);
            gbSchedule.Controls.Add(textRetries);
            gbSchedule.Location = new Point(12, 12);
            gbSchedule.Size = new Size(188, 179);
            gbSchedule.Name = "gbSchedule";
            gbSchedule.Text = "Schedule";

            btnOk.Location = new Point(349, 341);
            btnOk.Name = "btnOk";
            btnOk.Text = "OK";
            btnOk.DialogResult = DialogResult.OK;
            btnCancel.Location = new Point(435, 341);
            btnCancel.Name = "btnCancel";
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;

            Controls.Add(gbSchedule);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(522, 376);
            Text = "Task Properties";
            gbSchedule.ResumeLayout(false);
            gbSchedule.PerformLayout();
            ResumeLayout(false);
        }

        protected virtual void OnFormLoad(object sender, EventArgs e)
        {
            checkEnabled.Checked = sched.Enabled;
            textName.Text = sched.Name;
            // An interval of one whole day becomes tomorrow at midnight, which the picker shows as
            // 00:00:00.
            dtpTime.Value = DateTime.Today + sched.Time;
            dtpInterval.Value = DateTime.Today + sched.Interval;
            textRetries.Text = sched.Retries.ToString();
            textDelay.Text = sched.RetryDelay.ToString();
        }

        /// <summary>
        /// Never keeps the dialog open: a number that does not parse keeps the entry's old value.
        /// </summary>
        protected virtual void OnOk(object sender, EventArgs e)
        {
            sched.Enabled = checkEnabled.Checked;
            sched.Name = textName.Text;
            sched.Time = dtpTime.Value.TimeOfDay;
            TimeSpan interval = dtpInterval.Value.TimeOfDay;
            // A picker at 00:00:00 gives a zero TimeOfDay and so a one-day interval; 01:30:00
            // gives 90 minutes.
            sched.Interval = interval > TimeSpan.Zero ? interval : TimeSpan.FromDays(1);
            int value;
            // Text such as "abc" or "-1" fails this test and leaves the entry's old value; value
            // is reused for the delay below.
            if (Int32.TryParse(textRetries.Text, out value) && value >= 0)
                sched.Retries = value;
            if (Int32.TryParse(textDelay.Text, out value) && value >= 0)
                sched.RetryDelay = value;
        }

        /// <summary>
        /// A continuous task ignores time, interval and retries, so their controls are disabled.
        /// </summary>
        protected void SetContinuous(bool continuous)
        {
            // The retry delay box is disabled with the retries, since it only matters for retries.
            dtpTime.Enabled = !continuous;
            dtpInterval.Enabled = !continuous;
            textRetries.Enabled = !continuous;
            textDelay.Enabled = !continuous;
        }
    }
}
