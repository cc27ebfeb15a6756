/*
 * Edits a Satlink3 schedule entry's task on top of the monitor task dialog, adding Hydromet Cloud
 * and group-format checkboxes and a button that opens a capture-settings dialog. OnFormLoad copies
 * the task and its ST0 settings into these controls, then runs the change handlers so enabled
 * states match. Connection and action changes recompute the Hydromet Cloud controls, which in turn
 * recompute the login controls. Action and protocol changes recompute the include-header box. OnOk
 * writes everything back after the base.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Garvevex.Monitor;

namespace AutoPoll
{
    public class Satlink3TaskDlg : MonitorTaskDlg
    {
        protected Satlink3Task sl3Task;
        /// <summary>
        /// Created once per form, so edits from earlier openings of the capture dialog persist
        /// until OnOk copies them to the task.
        /// </summary>
        protected ST0CaptureSettingsDlg dlgCaptureSettings;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.CheckBox checkHydrometCloud;
        private System.Windows.Forms.Button btnCapture;
        private System.Windows.Forms.ToolTip tt;
        private System.Windows.Forms.CheckBox checkGroupFormat;

        public Satlink3TaskDlg(ScheduleEntry sched)
            : base(sched)
        {
            // Raised while the task is cast and the controls are built, so the overridden change
            // handlers return early for events fired during construction.
            inhibitChangeDetect++;

            sl3Task = (Satlink3Task)sched.Task;

            dlgCaptureSettings = new ST0CaptureSettingsDlg();

            InitializeComponent();

            inhibitChangeDetect--;
        }

        protected override void OnFormLoad(object sender, EventArgs e)
        {
            base.OnFormLoad(sender, e);

            checkHydrometCloud.Checked = sl3Task.UseHydrometCloudProtocol;
            dlgCaptureSettings.SelfTimedCaptureFile = sl3Task.DownloadOutputFile;
            dlgCaptureSettings.AlarmCaptureFile = sl3Task.ST0.AlarmTxCaptureFile;
            dlgCaptureSettings.ForcedCaptureFile = sl3Task.ST0.ForcedTxCaptureFile;
            dlgCaptureSettings.CommandResponseCaptureFile = sl3Task.ST0.CommandResponseCaptureFile;
            dlgCaptureSettings.KeepAlive = sl3Task.ST0.KeepAlive;
            dlgCaptureSettings.KeepAliveSecs = sl3Task.ST0.KeepAliveSecs;
            dlgCaptureSettings.ServerPassword = sl3Task.ST0.ServerPassword;
            dlgCaptureSettings.CommandsToSendEveryTime = sl3Task.ST0.CommandsToSendEveryTime;
            dlgCaptureSettings.CommandsToSendOnce = sl3Task.ST0.CommandsToSendOnce;

            checkGroupFormat.Checked = sl3Task.GroupFormat;

            // Called with null arguments to derive enabled states from the loaded values.
            // Connection runs first because it may clear the Hydromet Cloud box that the action
            // handler then reads.
            OnChangeConnection(null, null);
            OnChangeAction(null, null);
            OnChangeProtocol(null, null);
        }

        private void OnBtnCaptureSettings(object sender, EventArgs e)
        {
            // Seeding from textOutputFile keeps the output-file box and the self-timed capture
            // file as one value. Only OK copies the value back and refreshes the tooltip;
            // cancelling leaves the text unchanged.
            dlgCaptureSettings.SelfTimedCaptureFile = textOutputFile.Text;
            if (dlgCaptureSettings.ShowDialog() == DialogResult.OK)
            {
                textOutputFile.Text = dlgCaptureSettings.SelfTimedCaptureFile;
                tt.SetToolTip(textOutputFile, textOutputFile.Text);
            }
        }

        private void OnChangeHydrometCloud(object sender, EventArgs e)
        {
            // Both controls start disabled. The checkbox needs a TCPIP connection and the Capture
            // action, and the button additionally needs the box ticked; for example, TCPIP with
            // DownloadLog leaves both disabled.
            checkHydrometCloud.Enabled = false;
            btnCapture.Enabled = false;
            if (cbConnection.SelectedIndex == ((int)EConnections.TCPIP))
            {
                if (cbAction.Text == EDeviceActions.Capture.ToString())
                {
                    checkHydrometCloud.Enabled = true;
                    if (checkHydrometCloud.Checked)
                    {
                        btnCapture.Enabled = true;
                    }
                }
            }

            // Login controls depend on btnCapture.Enabled, so they are recomputed only after it is
            // set.
            EnableDisableLoginControls();
        }

        protected override void EnableDisableLoginControls()
        {
            // Require-login is offered for the protocol at index 0 unless the action is
            // UpdateRolloverTime, or whenever capture settings are available. The password box
            // then needs it both enabled and ticked.
            checkRequiresLogin.Enabled = false;
            if ((cbProtocol.SelectedIndex == 0) && (cbAction.SelectedIndex != (int)EMonitorActions.UpdateRolloverTime))
                checkRequiresLogin.Enabled = true;
            else if (btnCapture.Enabled)
                checkRequiresLogin.Enabled = true;
            textUserName.Enabled = false;
            textPassword.Enabled = checkRequiresLogin.Enabled && checkRequiresLogin.Checked;
            
        }

        protected void UpdateIncludeHeader()
        {
            // Include header is enabled only when downloading logs, and then only if the protocol
            // is not Garvevex or group format is checked.
            bool asciiMode = (cbProtocol.Text == EProtocols.Garvevex.ToString());
            // Both tests compare combo text with enum names. Example: Garvevex protocol,
            // DownloadLog and group format unticked give false.
            bool downloadLogs = (cbAction.Text == EDeviceActions.DownloadLog.ToString());
            bool groupFormat = checkGroupFormat.Checked;

            checkIncludeHeader.Enabled = downloadLogs &&
                ((asciiMode == false) || (groupFormat == true));
        }

        protected override void OnChangeAction(object sender, EventArgs e)
        {
            if (inhibitChangeDetect > 0)
                return;

            base.OnChangeAction(sender, e);

            OnChangeHydrometCloud(sender, e);

            UpdateIncludeHeader();
        }

        protected override void OnChangeConnection(object sender, EventArgs e)
        {
            if (inhibitChangeDetect > 0)
                return;

            base.OnChangeConnection(sender, e);

            // Setting Checked in code does not raise the Click event this box is wired to, so
            // OnChangeHydrometCloud is called explicitly. Clearing the box keeps OnOk from saving
            // Hydromet Cloud for non-TCPIP connections.
            if (cbConnection.SelectedIndex != ((int)EConnections.TCPIP))
                checkHydrometCloud.Checked = false;

            OnChangeHydrometCloud(sender, e);
        }

        protected override void OnChangeProtocol(object sender, EventArgs e)
        {
            if (inhibitChangeDetect > 0)
                return;

            base.OnChangeProtocol(sender, e);

            UpdateIncludeHeader();
        }

        private void OnClickGroupFormat(object sender, EventArgs e)
        {
            // Group format feeds UpdateIncludeHeader through the protocol handler. Like that
            // handler, it does nothing while inhibitChangeDetect is raised.
            OnChangeProtocol(sender, e);
        }


        protected override void OnOk(object sender, EventArgs e)
        {
            base.OnOk(sender, e);

            sl3Task.UseHydrometCloudProtocol = checkHydrometCloud.Checked;

            sl3Task.ST0.AlarmTxCaptureFile = dlgCaptureSettings.AlarmCaptureFile;
            sl3Task.ST0.ForcedTxCaptureFile = dlgCaptureSettings.ForcedCaptureFile;
            sl3Task.ST0.CommandResponseCaptureFile = dlgCaptureSettings.CommandResponseCaptureFile;
            sl3Task.ST0.KeepAlive = dlgCaptureSettings.KeepAlive;
            sl3Task.ST0.KeepAliveSecs = dlgCaptureSettings.KeepAliveSecs;
            sl3Task.ST0.ServerPassword = dlgCaptureSettings.ServerPassword;
            sl3Task.ST0.CommandsToSendEveryTime = dlgCaptureSettings.CommandsToSendEveryTime;
            sl3Task.ST0.CommandsToSendOnce = dlgCaptureSettings.CommandsToSendOnce;

            sl3Task.GroupFormat = checkGroupFormat.Checked;

        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.checkHydrometCloud = new System.Windows.Forms.CheckBox();
            this.btnCapture = new System.Windows.Forms.Button();
            this.tt = new System.Windows.Forms.ToolTip(this.components);
            this.checkGroupFormat = new System.Windows.Forms.CheckBox();
            this.gbConnection.SuspendLayout();
            this.gbAction.SuspendLayout();
            this.gbSchedule.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbAction
            // 
            this.gbAction.Controls.Add(this.checkGroupFormat);
            this.gbAction.Controls.Add(this.checkHydrometCloud);
            this.gbAction.Controls.Add(this.btnCapture);
            this.gbAction.Controls.SetChildIndex(this.checkSeparateDateTime, 0);
            this.gbAction.Controls.SetChildIndex(this.cbContent, 0);
            this.gbAction.Controls.SetChildIndex(this.checkIncludeHeader, 0);
            this.gbAction.Controls.SetChildIndex(this.checkLimit, 0);
            this.gbAction.Controls.SetChildIndex(this.checkOneFilePerDownload, 0);
            this.gbAction.Controls.SetChildIndex(this.textDelimiter, 0);
            this.gbAction.Controls.SetChildIndex(this.lblDelimiter, 0);
            this.gbAction.Controls.SetChildIndex(this.btnChangeLocalFile, 0);
            this.gbAction.Controls.SetChildIndex(this.lblLocalFile, 0);
            this.gbAction.Controls.SetChildIndex(this.textLocalFile, 0);
            this.gbAction.Controls.SetChildIndex(this.labelRemoteFile, 0);
            this.gbAction.Controls.SetChildIndex(this.textRemoteFile, 0);
            this.gbAction.Controls.SetChildIndex(this.lblAction, 0);
            this.gbAction.Controls.SetChildIndex(this.cbAction, 0);
            this.gbAction.Controls.SetChildIndex(this.textLocalTimeOffset, 0);
            this.gbAction.Controls.SetChildIndex(this.lblLocalTimeOffset, 0);
            this.gbAction.Controls.SetChildIndex(this.cbDownloadType, 0);
            this.gbAction.Controls.SetChildIndex(this.lblDownloadType, 0);
            this.gbAction.Controls.SetChildIndex(this.textDownloadSpan, 0);
            this.gbAction.Controls.SetChildIndex(this.lblDownloadSpan, 0);
            this.gbAction.Controls.SetChildIndex(this.lblOutputFile, 0);
            this.gbAction.Controls.SetChildIndex(this.textOutputFile, 0);
            this.gbAction.Controls.SetChildIndex(this.btnChangeOutputFile, 0);
            this.gbAction.Controls.SetChildIndex(this.btnCapture, 0);
            this.gbAction.Controls.SetChildIndex(this.checkHydrometCloud, 0);
            this.gbAction.Controls.SetChildIndex(this.checkGroupFormat, 0);
            this.textOutputFile.Text = "C:\\Users\\jsmith.WORKGROUP\\Documents\\SDR.csv";
            this.checkSeparateDateTime.Checked = true;
            this.checkSeparateDateTime.CheckState = System.Windows.Forms.CheckState.Checked;
            this.dtpInterval.Value = new System.DateTime(2008, 10, 31, 4, 0, 0, 0);
            this.dtpTime.Value = new System.DateTime(2008, 10, 31, 0, 0, 0, 0);
            // 
            // checkHydrometCloud
            // 
            this.checkHydrometCloud.AutoSize = true;
            this.checkHydrometCloud.Location = new System.Drawing.Point(128, 285);
            this.checkHydrometCloud.Name = "checkHydrometCloud";
            this.checkHydrometCloud.Size = new System.Drawing.Size(164, 17);
            this.checkHydrometCloud.TabIndex = 101;
            this.checkHydrometCloud.Text = "Use Hydromet Cloud protocol";
            this.tt.SetToolTip(this.checkHydrometCloud, "When checked, use Hydromet Cloud protocol during capture. When not checked, simpl" +
                    "y save all data received to file");
            this.checkHydrometCloud.UseVisualStyleBackColor = true;
            this.checkHydrometCloud.Click += new System.EventHandler(this.OnChangeHydrometCloud);
            // 
            // btnCapture
            // 
            this.btnCapture.Location = new System.Drawing.Point(81, 308);
            this.btnCapture.Name = "btnCapture";
            this.btnCapture.Size = new System.Drawing.Size(142, 23);
            this.btnCapture.TabIndex = 100;
            this.btnCapture.Text = "Capture Settings...";
            this.btnCapture.UseVisualStyleBackColor = true;
            this.btnCapture.Click += new System.EventHandler(this.OnBtnCaptureSettings);
            // 
            // checkGroupFormat
            // 
            this.checkGroupFormat.AutoSize = true;
            this.checkGroupFormat.Location = new System.Drawing.Point(26, 257);
            this.checkGroupFormat.Name = "checkGroupFormat";
            this.checkGroupFormat.Size = new System.Drawing.Size(87, 17);
            this.checkGroupFormat.TabIndex = 102;
            this.checkGroupFormat.Text = "Group format";
            this.tt.SetToolTip(this.checkGroupFormat, "Check this box if the downloaded data should be grouped by date-time on a single" +
                    " line");
            this.checkGroupFormat.UseVisualStyleBackColor = true;
            this.checkGroupFormat.Click += new System.EventHandler(this.OnClickGroupFormat);
            // 
            // Satlink3TaskDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(522, 410);
            this.Name = "Satlink3TaskDlg";
            this.Text = "XLink Task Properties";
            this.gbConnection.ResumeLayout(false);
            this.gbConnection.PerformLayout();
            this.gbAction.ResumeLayout(false);
            this.gbAction.PerformLayout();
            this.gbSchedule.ResumeLayout(false);
            this.gbSchedule.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
