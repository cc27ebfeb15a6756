/*
 * Edits the device settings of a scheduled task, on top of the schedule fields the base task
 * dialog supplies. The constructors and OnFormLoad copy the task's connection, login, action and
 * transfer values into the controls while inhibitChangeDetect is raised, so the change handlers
 * return early. Once the counter drops, OnFormLoad runs OnChangeAction, OnChangeRequiresLogin and
 * OnChangeOutputFileText once to set enabled states and tooltips. OnChangeAction enables only the
 * controls the chosen action uses and swaps the default output extension between csv and txt. OnOk
 * writes the controls back into the same task object, keeping earlier values where text does not
 * parse.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace AutoPoll {
public class DeviceTaskDlg : TaskDlg {
	#region Wizard Generated
	private System.ComponentModel.IContainer components;

	protected System.Windows.Forms.GroupBox gbConnection;
	protected System.Windows.Forms.ComboBox cbProtocol;
	protected System.Windows.Forms.Label lblConnectionType;
	protected System.Windows.Forms.ComboBox cbConnection;
	protected System.Windows.Forms.Button btnProtocol;
	protected System.Windows.Forms.Label lblProtocol;
	protected System.Windows.Forms.Button btnConnection;
	protected System.Windows.Forms.GroupBox gbAction;
	protected System.Windows.Forms.Button btnChangeOutputFile;
	protected System.Windows.Forms.TextBox textOutputFile;
	protected System.Windows.Forms.Label lblOutputFile;
	protected System.Windows.Forms.Label lblDownloadSpan;
	protected System.Windows.Forms.TextBox textDownloadSpan;
	protected System.Windows.Forms.Label lblDownloadType;
	protected System.Windows.Forms.ComboBox cbDownloadType;
	protected System.Windows.Forms.Label lblLocalTimeOffset;
	protected System.Windows.Forms.TextBox textLocalTimeOffset;
	protected System.Windows.Forms.ComboBox cbAction;
	protected System.Windows.Forms.Label lblAction;
	private System.Windows.Forms.ToolTip tt;
	protected System.Windows.Forms.TextBox textRemoteFile;
	protected System.Windows.Forms.Label labelRemoteFile;
	protected System.Windows.Forms.Button btnChangeLocalFile;
	protected System.Windows.Forms.TextBox textLocalFile;
	protected System.Windows.Forms.Label lblLocalFile;
	private System.Windows.Forms.OpenFileDialog ofDlg;
	protected System.Windows.Forms.SaveFileDialog sfDlg;
	protected System.Windows.Forms.CheckBox checkRequiresLogin;
	protected System.Windows.Forms.TextBox textPassword;
	protected System.Windows.Forms.TextBox textUserName;
	protected System.Windows.Forms.Label lblUserName;
	protected System.Windows.Forms.Label lblPassword;
	protected System.Windows.Forms.Label lblDelimiter;
	protected System.Windows.Forms.TextBox textDelimiter;
	protected System.Windows.Forms.CheckBox checkOneFilePerDownload;
	protected System.Windows.Forms.CheckBox checkLimit;
	protected System.Windows.Forms.CheckBox checkSeparateDateTime;

	/// <summary> 
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose(bool disposing) {
		if (disposing && (components != null)) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code
	/// <summary> 
	/// Required method for Designer support - do not modify 
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.gbConnection = new System.Windows.Forms.GroupBox();
			this.checkRequiresLogin = new System.Windows.Forms.CheckBox();
			this.textPassword = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.textUserName = new System.Windows.Forms.TextBox();
			this.lblUserName = new System.Windows.Forms.Label();
			this.cbProtocol = new System.Windows.Forms.ComboBox();
			this.lblConnectionType = new System.Windows.Forms.Label();
			this.cbConnection = new System.Windows.Forms.ComboBox();
			this.btnProtocol = new System.Windows.Forms.Button();
			this.lblProtocol = new System.Windows.Forms.Label();
			this.btnConnection = new System.Windows.Forms.Button();
			this.gbAction = new System.Windows.Forms.GroupBox();
			this.checkSeparateDateTime = new System.Windows.Forms.CheckBox();
			this.lblDelimiter = new System.Windows.Forms.Label();
			this.textDelimiter = new System.Windows.Forms.TextBox();
			this.checkOneFilePerDownload = new System.Windows.Forms.CheckBox();
			this.checkLimit = new System.Windows.Forms.CheckBox();
			this.lblDownloadSpan = new System.Windows.Forms.Label();
			this.lblLocalTimeOffset = new System.Windows.Forms.Label();
			this.textDownloadSpan = new System.Windows.Forms.TextBox();
			this.textRemoteFile = new System.Windows.Forms.TextBox();
			this.textLocalTimeOffset = new System.Windows.Forms.TextBox();
			this.lblDownloadType = new System.Windows.Forms.Label();
			this.cbAction = new System.Windows.Forms.ComboBox();
			this.cbDownloadType = new System.Windows.Forms.ComboBox();
			this.lblAction = new System.Windows.Forms.Label();
			this.textLocalFile = new System.Windows.Forms.TextBox();
			this.btnChangeOutputFile = new System.Windows.Forms.Button();
			this.labelRemoteFile = new System.Windows.Forms.Label();
			this.textOutputFile = new System.Windows.Forms.TextBox();
			this.lblLocalFile = new System.Windows.Forms.Label();
			this.btnChangeLocalFile = new System.Windows.Forms.Button();
			this.lblOutputFile = new System.Windows.Forms.Label();
			this.sfDlg = new System.Windows.Forms.SaveFileDialog();
			this.tt = new System.Windows.Forms.ToolTip(this.components);
			this.ofDlg = new System.Windows.Forms.OpenFileDialog();
			this.gbSchedule.SuspendLayout();
			this.gbConnection.SuspendLayout();
			this.gbAction.SuspendLayout();
			this.SuspendLayout();
			// 
			// gbSchedule
			// 
			this.gbSchedule.Size = new System.Drawing.Size(188, 179);
			this.dtpInterval.Location = new System.Drawing.Point(69, 99);
			this.dtpInterval.Value = new System.DateTime(2008, 6, 27, 4, 0, 0, 0);
			this.dtpTime.Location = new System.Drawing.Point(69, 73);
			this.dtpTime.Value = new System.DateTime(2008, 6, 27, 0, 0, 0, 0);
			this.lblRetries.Location = new System.Drawing.Point(20, 151);
			this.lblName.Location = new System.Drawing.Point(25, 53);
			this.textRetries.Location = new System.Drawing.Point(69, 148);
			this.textRetries.Text = "1";
			this.lblInterval.Location = new System.Drawing.Point(18, 103);
			this.lblTime.Location = new System.Drawing.Point(30, 77);
			this.textName.Location = new System.Drawing.Point(69, 47);
			this.textName.Size = new System.Drawing.Size(106, 20);
			this.textName.Text = "Station";
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(435, 341);
			this.btnCancel.TabIndex = 4;
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point(349, 341);
			this.btnOk.TabIndex = 3;
			this.textDelay.Text = "10";
			// 
			// gbConnection
			// 
			this.gbConnection.Controls.Add(this.checkRequiresLogin);
			this.gbConnection.Controls.Add(this.textPassword);
			this.gbConnection.Controls.Add(this.lblPassword);
			this.gbConnection.Controls.Add(this.textUserName);
			this.gbConnection.Controls.Add(this.lblUserName);
			this.gbConnection.Controls.Add(this.cbProtocol);
			this.gbConnection.Controls.Add(this.lblConnectionType);
			this.gbConnection.Controls.Add(this.cbConnection);
			this.gbConnection.Controls.Add(this.btnProtocol);
			this.gbConnection.Controls.Add(this.lblProtocol);
			this.gbConnection.Controls.Add(this.btnConnection);
			this.gbConnection.Location = new System.Drawing.Point(12, 199);
			this.gbConnection.Name = "gbConnection";
			this.gbConnection.Size = new System.Drawing.Size(188, 164);
			this.gbConnection.TabIndex = 1;
			this.gbConnection.TabStop = false;
			this.gbConnection.Text = "Connection";
			// 
			// checkRequiresLogin
			// 
			this.checkRequiresLogin.AutoSize = true;
			this.checkRequiresLogin.Location = new System.Drawing.Point(30, 77);
			this.checkRequiresLogin.Name = "checkRequiresLogin";
			this.checkRequiresLogin.Size = new System.Drawing.Size(93, 17);
			this.checkRequiresLogin.TabIndex = 82;
			this.checkRequiresLogin.Text = "Requires login";
			this.tt.SetToolTip(this.checkRequiresLogin, "Check this box if the device requires login ");
			this.checkRequiresLogin.UseVisualStyleBackColor = true;
			this.checkRequiresLogin.CheckedChanged += new System.EventHandler(this.OnChangeRequiresLogin);
			// 
			// textPassword
			// 
			this.textPassword.Location = new System.Drawing.Point(69, 128);
			this.textPassword.Name = "textPassword";
			this.textPassword.PasswordChar = '*';
			this.textPassword.Size = new System.Drawing.Size(75, 20);
			this.textPassword.TabIndex = 80;
			this.tt.SetToolTip(this.textPassword, "The password with which to login (may be blank)");
			// 
			// lblPassword
			// 
			this.lblPassword.AutoSize = true;
			this.lblPassword.Location = new System.Drawing.Point(7, 131);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(56, 13);
			this.lblPassword.TabIndex = 81;
			this.lblPassword.Text = "Password:";
			// 
			// textUserName
			// 
			this.textUserName.Location = new System.Drawing.Point(69, 102);
			this.textUserName.Name = "textUserName";
			this.textUserName.Size = new System.Drawing.Size(75, 20);
			this.textUserName.TabIndex = 78;
			this.tt.SetToolTip(this.textUserName, "The user name with which to login (may be blank)");
			// 
			// lblUserName
			// 
			this.lblUserName.AutoSize = true;
			this.lblUserName.Location = new System.Drawing.Point(31, 105);
			this.lblUserName.Name = "lblUserName";
			this.lblUserName.Size = new System.Drawing.Size(32, 13);
			this.lblUserName.TabIndex = 79;
			this.lblUserName.Text = "User:";
			// 
			// cbProtocol
			// 
			this.cbProtocol.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbProtocol.FormattingEnabled = true;
			this.cbProtocol.Location = new System.Drawing.Point(69, 49);
			this.cbProtocol.Name = "cbProtocol";
			this.cbProtocol.Size = new System.Drawing.Size(75, 21);
			this.cbProtocol.TabIndex = 2;
			this.tt.SetToolTip(this.cbProtocol, "Specifies the protocol to use when communicating with the device.");
			// 
			// lblConnectionType
			// 
			this.lblConnectionType.AutoSize = true;
			this.lblConnectionType.Location = new System.Drawing.Point(29, 26);
			this.lblConnectionType.Name = "lblConnectionType";
			this.lblConnectionType.Size = new System.Drawing.Size(34, 13);
			this.lblConnectionType.TabIndex = 54;
			this.lblConnectionType.Text = "Type:";
			// 
			// cbConnection
			// 
			this.cbConnection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbConnection.FormattingEnabled = true;
			this.cbConnection.Location = new System.Drawing.Point(69, 22);
			this.cbConnection.Name = "cbConnection";
			this.cbConnection.Size = new System.Drawing.Size(75, 21);
			this.cbConnection.TabIndex = 0;
			this.tt.SetToolTip(this.cbConnection, "Selects the type of communications to use when connecting to the device. ");
			// 
			// btnProtocol
			// 
			this.btnProtocol.Location = new System.Drawing.Point(150, 47);
			this.btnProtocol.Name = "btnProtocol";
			this.btnProtocol.Size = new System.Drawing.Size(25, 23);
			this.btnProtocol.TabIndex = 3;
			this.btnProtocol.Text = "...";
			this.tt.SetToolTip(this.btnProtocol, "Press to bring up a dialog used to configure the selected Protocol. ");
			this.btnProtocol.UseVisualStyleBackColor = true;
			// 
			// lblProtocol
			// 
			this.lblProtocol.AutoSize = true;
			this.lblProtocol.Location = new System.Drawing.Point(14, 52);
			this.lblProtocol.Name = "lblProtocol";
			this.lblProtocol.Size = new System.Drawing.Size(49, 13);
			this.lblProtocol.TabIndex = 56;
			this.lblProtocol.Text = "Protocol:";
			// 
			// btnConnection
			// 
			this.btnConnection.Location = new System.Drawing.Point(150, 21);
			this.btnConnection.Name = "btnConnection";
			this.btnConnection.Size = new System.Drawing.Size(25, 23);
			this.btnConnection.TabIndex = 1;
			this.btnConnection.Text = "...";
			this.tt.SetToolTip(this.btnConnection, "Press to bring up a dialog used to configure the selected Connection. ");
			this.btnConnection.UseVisualStyleBackColor = true;
			// 
			// gbAction
			// 
			this.gbAction.Controls.Add(this.checkSeparateDateTime);
			this.gbAction.Controls.Add(this.lblDelimiter);
			this.gbAction.Controls.Add(this.textDelimiter);
			this.gbAction.Controls.Add(this.checkOneFilePerDownload);
			this.gbAction.Controls.Add(this.checkLimit);
			this.gbAction.Controls.Add(this.lblDownloadSpan);
			this.gbAction.Controls.Add(this.lblLocalTimeOffset);
			this.gbAction.Controls.Add(this.textDownloadSpan);
			this.gbAction.Controls.Add(this.textRemoteFile);
			this.gbAction.Controls.Add(this.textLocalTimeOffset);
			this.gbAction.Controls.Add(this.lblDownloadType);
			this.gbAction.Controls.Add(this.cbAction);
			this.gbAction.Controls.Add(this.cbDownloadType);
			this.gbAction.Controls.Add(this.lblAction);
			this.gbAction.Controls.Add(this.textLocalFile);
			this.gbAction.Controls.Add(this.btnChangeOutputFile);
			this.gbAction.Controls.Add(this.labelRemoteFile);
			this.gbAction.Controls.Add(this.textOutputFile);
			this.gbAction.Controls.Add(this.lblLocalFile);
			this.gbAction.Controls.Add(this.btnChangeLocalFile);
			this.gbAction.Controls.Add(this.lblOutputFile);
			this.gbAction.Location = new System.Drawing.Point(206, 12);
			this.gbAction.Name = "gbAction";
			this.gbAction.Size = new System.Drawing.Size(304, 266);
			this.gbAction.TabIndex = 2;
			this.gbAction.TabStop = false;
			this.gbAction.Text = "Action";
			// 
			// checkSeparateDateTime
			// 
			this.checkSeparateDateTime.AutoSize = true;
			this.checkSeparateDateTime.Location = new System.Drawing.Point(186, 156);
			this.checkSeparateDateTime.Name = "checkSeparateDateTime";
			this.checkSeparateDateTime.Size = new System.Drawing.Size(118, 17);
			this.checkSeparateDateTime.TabIndex = 81;
			this.checkSeparateDateTime.Text = "Separate date, time";
			this.tt.SetToolTip(this.checkSeparateDateTime, "Determines whether or not the data and time values are put into separate columns" +
        " in downloaded data. ");
			this.checkSeparateDateTime.UseVisualStyleBackColor = true;
			// 
			// lblDelimiter
			// 
			this.lblDelimiter.AutoSize = true;
			this.lblDelimiter.Location = new System.Drawing.Point(161, 208);
			this.lblDelimiter.Name = "lblDelimiter";
			this.lblDelimiter.Size = new System.Drawing.Size(50, 13);
			this.lblDelimiter.TabIndex = 80;
			this.lblDelimiter.Text = "Delimiter:";
			// 
			// textDelimiter
			// 
			this.textDelimiter.Location = new System.Drawing.Point(217, 205);
			this.textDelimiter.Name = "textDelimiter";
			this.textDelimiter.Size = new System.Drawing.Size(62, 20);
			this.textDelimiter.TabIndex = 79;
			this.tt.SetToolTip(this.textDelimiter, "The string to use when delimiting between date and time in the name of the output" +
        " file name");
			// 
			// checkOneFilePerDownload
			// 
			this.checkOneFilePerDownload.AutoSize = true;
			this.checkOneFilePerDownload.Location = new System.Drawing.Point(26, 207);
			this.checkOneFilePerDownload.Name = "checkOneFilePerDownload";
			this.checkOneFilePerDownload.Size = new System.Drawing.Size(129, 17);
			this.checkOneFilePerDownload.TabIndex = 10;
			this.checkOneFilePerDownload.Text = "One file per download";
			this.tt.SetToolTip(this.checkOneFilePerDownload, "When checked, each download is stored in its own file, whose name is based on Ou" +
        "tput file, Delimiter, and the date and time of download");
			this.checkOneFilePerDownload.UseVisualStyleBackColor = true;
			this.checkOneFilePerDownload.CheckedChanged += new System.EventHandler(this.OnCheckOneFilePerDownload);
			// 
			// checkLimit
			// 
			this.checkLimit.AutoSize = true;
			this.checkLimit.Location = new System.Drawing.Point(241, 128);
			this.checkLimit.Name = "checkLimit";
			this.checkLimit.Size = new System.Drawing.Size(47, 17);
			this.checkLimit.TabIndex = 6;
			this.checkLimit.Text = "Limit";
			this.tt.SetToolTip(this.checkLimit, "When checked, if the time of the last download cannot be determined, the span re" +
        "quested is limited by the value in Download Span");
			this.checkLimit.UseVisualStyleBackColor = true;
			this.checkLimit.CheckedChanged += new System.EventHandler(this.OnCheckLimitChange);
			// 
			// lblDownloadSpan
			// 
			this.lblDownloadSpan.AutoSize = true;
			this.lblDownloadSpan.Location = new System.Drawing.Point(38, 156);
			this.lblDownloadSpan.Name = "lblDownloadSpan";
			this.lblDownloadSpan.Size = new System.Drawing.Size(84, 13);
			this.lblDownloadSpan.TabIndex = 68;
			this.lblDownloadSpan.Text = "Download span:";
			// 
			// lblLocalTimeOffset
			// 
			this.lblLocalTimeOffset.AutoSize = true;
			this.lblLocalTimeOffset.Location = new System.Drawing.Point(10, 51);
			this.lblLocalTimeOffset.Name = "lblLocalTimeOffset";
			this.lblLocalTimeOffset.Size = new System.Drawing.Size(112, 13);
			this.lblLocalTimeOffset.TabIndex = 64;
			this.lblLocalTimeOffset.Text = "Local time offset (min):";
			// 
			// textDownloadSpan
			// 
			this.textDownloadSpan.Location = new System.Drawing.Point(128, 153);
			this.textDownloadSpan.Name = "textDownloadSpan";
			this.textDownloadSpan.Size = new System.Drawing.Size(52, 20);
			this.textDownloadSpan.TabIndex = 7;
			this.tt.SetToolTip(this.textDownloadSpan, "The span of recent time in hours:minutes:seconds to download from the log. ");
			// 
			// textRemoteFile
			// 
			this.textRemoteFile.Location = new System.Drawing.Point(128, 74);
			this.textRemoteFile.Name = "textRemoteFile";
			this.textRemoteFile.Size = new System.Drawing.Size(129, 20);
			this.textRemoteFile.TabIndex = 2;
			this.tt.SetToolTip(this.textRemoteFile, "Refers to file on target device. ");
			// 
			// textLocalTimeOffset
			// 
			this.textLocalTimeOffset.Location = new System.Drawing.Point(128, 48);
			this.textLocalTimeOffset.Name = "textLocalTimeOffset";
			this.textLocalTimeOffset.Size = new System.Drawing.Size(36, 20);
			this.textLocalTimeOffset.TabIndex = 1;
			this.textLocalTimeOffset.Tag = "";
			this.tt.SetToolTip(this.textLocalTimeOffset, "The number of minutes difference between the time in the PC on which AutoPoll run" +
        "s, and the time in the target device. ");
			// 
			// lblDownloadType
			// 
			this.lblDownloadType.AutoSize = true;
			this.lblDownloadType.Location = new System.Drawing.Point(41, 129);
			this.lblDownloadType.Name = "lblDownloadType";
			this.lblDownloadType.Size = new System.Drawing.Size(81, 13);
			this.lblDownloadType.TabIndex = 66;
			this.lblDownloadType.Text = "Download type:";
			// 
			// cbAction
			// 
			this.cbAction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbAction.FormattingEnabled = true;
			this.cbAction.Location = new System.Drawing.Point(128, 21);
			this.cbAction.Name = "cbAction";
			this.cbAction.Size = new System.Drawing.Size(106, 21);
			this.cbAction.TabIndex = 0;
			this.tt.SetToolTip(this.cbAction, "Specifies what AutoPoll will do on the assigned schedule. ");
			this.cbAction.SelectedIndexChanged += new System.EventHandler(this.OnChangeAction);
			// 
			// cbDownloadType
			// 
			this.cbDownloadType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbDownloadType.FormattingEnabled = true;
			this.cbDownloadType.Location = new System.Drawing.Point(128, 126);
			this.cbDownloadType.Name = "cbDownloadType";
			this.cbDownloadType.Size = new System.Drawing.Size(106, 21);
			this.cbDownloadType.TabIndex = 5;
			this.tt.SetToolTip(this.cbDownloadType, "The type of download to perform from the device. ");
			this.cbDownloadType.SelectedIndexChanged += new System.EventHandler(this.OnChangeDownloadType);
			// 
			// lblAction
			// 
			this.lblAction.AutoSize = true;
			this.lblAction.Location = new System.Drawing.Point(32, 24);
			this.lblAction.Name = "lblAction";
			this.lblAction.Size = new System.Drawing.Size(90, 13);
			this.lblAction.TabIndex = 41;
			this.lblAction.Text = "Action to perform:";
			// 
			// textLocalFile
			// 
			this.textLocalFile.Location = new System.Drawing.Point(128, 100);
			this.textLocalFile.Name = "textLocalFile";
			this.textLocalFile.Size = new System.Drawing.Size(129, 20);
			this.textLocalFile.TabIndex = 3;
			this.tt.SetToolTip(this.textLocalFile, "Refers to file on PC on which AutoPoll runs. ");
			this.textLocalFile.TextChanged += new System.EventHandler(this.OnChangeLocalFileText);
			// 
			// btnChangeOutputFile
			// 
			this.btnChangeOutputFile.Location = new System.Drawing.Point(263, 178);
			this.btnChangeOutputFile.Name = "btnChangeOutputFile";
			this.btnChangeOutputFile.Size = new System.Drawing.Size(25, 23);
			this.btnChangeOutputFile.TabIndex = 9;
			this.btnChangeOutputFile.Text = "...";
			this.tt.SetToolTip(this.btnChangeOutputFile, "Press to bring up a dialog used to select the output file. ");
			this.btnChangeOutputFile.UseVisualStyleBackColor = true;
			this.btnChangeOutputFile.Click += new System.EventHandler(this.OnBtnOutputFile);
			// 
			// labelRemoteFile
			// 
			this.labelRemoteFile.AutoSize = true;
			this.labelRemoteFile.Location = new System.Drawing.Point(59, 77);
			this.labelRemoteFile.Name = "labelRemoteFile";
			this.labelRemoteFile.Size = new System.Drawing.Size(63, 13);
			this.labelRemoteFile.TabIndex = 78;
			this.labelRemoteFile.Text = "Remote file:";
			// 
			// textOutputFile
			// 
			this.textOutputFile.Location = new System.Drawing.Point(128, 179);
			this.textOutputFile.Name = "textOutputFile";
			this.textOutputFile.Size = new System.Drawing.Size(129, 20);
			this.textOutputFile.TabIndex = 8;
			this.tt.SetToolTip(this.textOutputFile, "The file path to which to save downloaded data. ");
			this.textOutputFile.TextChanged += new System.EventHandler(this.OnChangeOutputFileText);
			// 
			// lblLocalFile
			// 
			this.lblLocalFile.AutoSize = true;
			this.lblLocalFile.Location = new System.Drawing.Point(70, 103);
			this.lblLocalFile.Name = "lblLocalFile";
			this.lblLocalFile.Size = new System.Drawing.Size(52, 13);
			this.lblLocalFile.TabIndex = 76;
			this.lblLocalFile.Text = "Local file:";
			this.lblLocalFile.DoubleClick += new System.EventHandler(this.OnDblClickLocalFile);
			// 
			// btnChangeLocalFile
			// 
			this.btnChangeLocalFile.Location = new System.Drawing.Point(263, 98);
			this.btnChangeLocalFile.Name = "btnChangeLocalFile";
			this.btnChangeLocalFile.Size = new System.Drawing.Size(25, 23);
			this.btnChangeLocalFile.TabIndex = 4;
			this.btnChangeLocalFile.Text = "...";
			this.tt.SetToolTip(this.btnChangeLocalFile, "Press to bring up a dialog used to select the local file. ");
			this.btnChangeLocalFile.UseVisualStyleBackColor = true;
			this.btnChangeLocalFile.Click += new System.EventHandler(this.OnBtnLocalFile);
			// 
			// lblOutputFile
			// 
			this.lblOutputFile.AutoSize = true;
			this.lblOutputFile.Location = new System.Drawing.Point(64, 182);
			this.lblOutputFile.Name = "lblOutputFile";
			this.lblOutputFile.Size = new System.Drawing.Size(58, 13);
			this.lblOutputFile.TabIndex = 71;
			this.lblOutputFile.Text = "Output file:";
			this.lblOutputFile.DoubleClick += new System.EventHandler(this.OnDblClickOutputFile);
			// 
			// ofDlg
			// 
			this.ofDlg.FileName = "ofDlg";
			// 
			// DeviceTaskDlg
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.ClientSize = new System.Drawing.Size(522, 376);
			this.Controls.Add(this.gbConnection);
			this.Controls.Add(this.gbAction);
			this.MinimumSize = new System.Drawing.Size(528, 404);
			this.Name = "DeviceTaskDlg";
			this.Text = "Device Task Properties";
			this.Controls.SetChildIndex(this.btnOk, 0);
			this.Controls.SetChildIndex(this.btnCancel, 0);
			this.Controls.SetChildIndex(this.gbAction, 0);
			this.Controls.SetChildIndex(this.gbSchedule, 0);
			this.Controls.SetChildIndex(this.gbConnection, 0);
			this.gbSchedule.ResumeLayout(false);
			this.gbSchedule.PerformLayout();
			this.gbConnection.ResumeLayout(false);
			this.gbConnection.PerformLayout();
			this.gbAction.ResumeLayout(false);
			this.gbAction.PerformLayout();
			this.ResumeLayout(false);

	}
	#endregion

	#endregion

	/// <summary>
	/// A counter rather than a flag, so raises can nest. Every handler that checks it returns while
	/// it is above zero.
	/// </summary>
	protected int inhibitChangeDetect;
	/// <summary>
	/// The task being edited. OnOk assigns into this object directly rather than into a copy.
	/// </summary>
	protected DeviceTask task;

	/// <summary>
	/// Gives the dialog an SDRTask on a fresh ScheduleEntry, so OnFormLoad has a task to read even
	/// without a schedule entry.
	/// </summary>
	public DeviceTaskDlg() {
		// InitializeComponent wires handlers and sets control values; the raised counter makes
		// those handlers return at once.
		inhibitChangeDetect++;

		InitializeComponent();

		task = new SDRTask(new ScheduleEntry());

		inhibitChangeDetect--;
	}

	public DeviceTaskDlg(ScheduleEntry sched) : base(sched) {
		inhibitChangeDetect++;
		// The constructor expects the entry's task to be a DeviceTask, since the as cast gives
		// null otherwise and later reads go through task.
		task = sched.Task as DeviceTask;

		InitializeComponent();

		inhibitChangeDetect--;
	}

	protected override void OnFormLoad(object sender, EventArgs e) {
		base.OnFormLoad(sender, e);

		inhibitChangeDetect++;

		// initialize the action, download type and connection combo boxes
		if (!DesignMode) {
			// The item order follows the enum declaration order. OnOk casts SelectedIndex back to
			// these enums, so the two orders must stay the same.
			cbAction.DataSource = Enum.GetNames(typeof(EDeviceActions));
			cbDownloadType.DataSource = Enum.GetNames(typeof(EDownloadTypes));
			cbConnection.DataSource = Enum.GetNames(typeof(EConnections));
		}
		// On a DropDownList, setting Text selects the item with that name.
		cbConnection.Text = task.Connection.ToString();
		checkRequiresLogin.Checked = task.RequiresLogin;
		textUserName.Text = task.UserName;
		textPassword.Text = task.Password;

		// set the action and transfer info to the UI
		cbAction.Text = task.ActionID;
		textLocalTimeOffset.Text = task.LocalTimeOffset.ToString();
		textRemoteFile.Text = task.RemoteFile;
		tt.SetToolTip(textRemoteFile, textRemoteFile.Text);
		textLocalFile.Text = task.LocalFile;
		tt.SetToolTip(textLocalFile, textLocalFile.Text);
		cbDownloadType.Text = task.DownloadType.ToString();
		checkLimit.Checked = task.Limit;
		// Hours come from TotalHours, so spans over a day are not wrapped. For example, 1 day 2 h
		// 5 min 3 s gives 26.08 hours, shown as "26:05:03".
		int hours = (int)(task.DownloadSpan.TotalHours);
		textDownloadSpan.Text = String.Format("{0}:{1}:{2}", hours.ToString("00"),
			task.DownloadSpan.Minutes.ToString("00"),
			task.DownloadSpan.Seconds.ToString("00"));
		checkSeparateDateTime.Checked = task.SeparateDateTime;
		textOutputFile.Text = task.DownloadOutputFile;
		tt.SetToolTip(textOutputFile, textOutputFile.Text);
		checkOneFilePerDownload.Checked = task.OneFilePerDownload;
		textDelimiter.Text = task.Delimiter;

		// The TypeID is added in parentheses only when it differs from the task name.
		if (sched.Task.TypeID == sched.Task.Name) {
			this.Text = sched.Task.Name + " Task Properties";
		}
		else {
			this.Text = sched.Task.Name + " Task Properties (" + sched.Task.TypeID + ")";
		}

		// The counter must drop before the calls below, or each of them would return immediately.
		inhibitChangeDetect--;

		OnChangeAction(null, null);
		OnChangeRequiresLogin(null, null);
		OnChangeOutputFileText(null, null);
	}

	protected void OnChangeRequiresLogin(object sender, EventArgs e) {
		if (inhibitChangeDetect > 0) return;
		EnableDisableLoginControls();
	}

	protected virtual void EnableDisableLoginControls() {
		// The login fields follow the checkbox only while the checkbox itself is enabled. Derived
		// dialogs can override this rule.
		textUserName.Enabled = checkRequiresLogin.Enabled && checkRequiresLogin.Checked;
		textPassword.Enabled = textUserName.Enabled;
	}

	/// <summary>
	/// Re-evaluates the login fields when the connection changes, subject to the same inhibit
	/// counter.
	/// </summary>
	protected virtual void OnChangeConnection(object sender, EventArgs e) {
		if (inhibitChangeDetect > 0) return;
		EnableDisableLoginControls();
	}

	protected virtual void OnChangeAction(object sender, EventArgs e) {
		if (inhibitChangeDetect > 0) return;
		// enable and disable controls as appropriate

		try {
			// Enum.Parse throws if the text names no action. The catch below keeps the method
			// going so the delimiter state is still updated.
			EDeviceActions type = (EDeviceActions)Enum.Parse(typeof(EDeviceActions),
			  cbAction.Text);

			bool download = type == EDeviceActions.DownloadLog;
			bool timeSync = type == EDeviceActions.SyncTime;
			bool transferSetup = type == EDeviceActions.GetSetup
			  || type == EDeviceActions.SendSetup;
			bool capture = type == EDeviceActions.Capture;
			EDownloadTypes downloadType = (EDownloadTypes)Enum.Parse(typeof(EDownloadTypes),
			  cbDownloadType.Text);

			// Enable and disable controls as needed for the particular type of action
			// download
			textLocalTimeOffset.Enabled = download ? true : timeSync;
			// transferSetup
			textRemoteFile.Enabled = transferSetup;
			textLocalFile.Enabled = transferSetup;
			btnChangeLocalFile.Enabled = transferSetup;
            if (transferSetup)
            {
                // The save dialog starts in the remembered local-file folder for setup transfers.
                // For downloads it starts in the download folder, set further down.
                sfDlg.InitialDirectory = APRegistry.DefaultLocalFileDir;
            }
			// download
			cbDownloadType.Enabled = download;
			textDownloadSpan.Enabled = download;
			// Limit only matters for since-last downloads; OnChangeDownloadType repeats this rule
			// when the type changes.
			checkLimit.Enabled = download && downloadType == EDownloadTypes.SinceLast;
			// download and capture
			textOutputFile.Enabled = download ? true : capture;
			btnChangeOutputFile.Enabled = download ? true : capture;
			if (download) {
				// Refines the span box enabled just above. For example, SinceLast without Limit
				// disables it again.
				OnChangeDownloadType(null, null);
                sfDlg.InitialDirectory = APRegistry.DefaultDownloadDir;
			}
			checkSeparateDateTime.Enabled = download;
			checkOneFilePerDownload.Enabled = download ? true : capture;

			SetContinuous(capture);

			// If the output file is being assiged the default value,
			// reassign a default that's correct for the action, if it's
			// the right type of default.
			string csvDefaultOut = APRegistry.DefaultDownloadDir + DeviceTypes.GetName(task.DeviceType)
			  + ".csv";
			// Only text exactly equal to the other default is swapped, so an output name the user
			// chose is never changed.
			string txtDefaultOut = APRegistry.DefaultDownloadDir + DeviceTypes.GetName(task.DeviceType)
			  + ".txt";
			// Capture is taken by its index; this relies on the enum order of EDeviceActions.
			if (cbAction.SelectedIndex == (int)EDeviceActions.Capture) {
				// capture action is selected, choose default .txt
				if (textOutputFile.Text == csvDefaultOut) {
					textOutputFile.Text = txtDefaultOut;
				}
			}
			else {
				// capture action not selected, choose default .csv
				if (textOutputFile.Text == txtDefaultOut) {
					textOutputFile.Text = csvDefaultOut;
				}
			}
		}
		catch {
			Debug.Assert(false);
		}

		// Runs even when parsing failed, so the delimiter box always tracks the one-file checkbox.
		OnCheckOneFilePerDownload(sender, e);
	}

	protected virtual void OnChangeDownloadType(object sender, EventArgs e) {
		if (inhibitChangeDetect > 0) return;

		EDownloadTypes downloadType = (EDownloadTypes)Enum.Parse(typeof(EDownloadTypes),
		  cbDownloadType.Text);
		// RecentSpan always needs a span. SinceLast uses the span only as a cap when Limit is
		// checked, and other types use none.
		checkLimit.Enabled = downloadType == EDownloadTypes.SinceLast;
		if (downloadType == EDownloadTypes.RecentSpan) {
			textDownloadSpan.Enabled = true;
		}
		else if (downloadType == EDownloadTypes.SinceLast) {
			textDownloadSpan.Enabled = checkLimit.Checked;
		}
		else {
			textDownloadSpan.Enabled = false;
		}
	}

	/// <summary>
	/// Has no inhibit check of its own; the callee checks it, and the call keeps the span box in
	/// step with Limit.
	/// </summary>
	private void OnCheckLimitChange(object sender, EventArgs e) {
		OnChangeDownloadType(sender, e);
	}
	#region Local File Controls

	protected virtual void OnBtnLocalFile(object sender, EventArgs e) {
		EDeviceActions type = (EDeviceActions)Enum.Parse(typeof(EDeviceActions),
		  cbAction.Text);

        // The local file dialog is used as an open dialog when a setup file will be sent
        // to the device, or as a save dialog if the setup file will be uploaded from the device.
		FileDialog dlg;
		// Sending needs an existing file to read, so it uses the open dialog. Fetching a setup
		// writes one, so it uses the save dialog.
		if (type == EDeviceActions.SendSetup) {
			dlg = ofDlg;
		}
		else {
			dlg = sfDlg;
			// Turned off so that picking an existing file raises no overwrite prompt.
			sfDlg.OverwritePrompt = false;
		}
		dlg.CheckFileExists = false;
		dlg.FileName = textLocalFile.Text;
		dlg.Filter = "All files (*.*)|*.*";
		dlg.FilterIndex = 1;
		if (dlg.ShowDialog(this) == DialogResult.OK) {
			textLocalFile.Text = dlg.FileName;
            // The remembered folder becomes the save dialog's starting folder in OnChangeAction
            // for setup actions.
            APRegistry.DefaultLocalFileDir = Path.GetDirectoryName(dlg.FileName);
			tt.SetToolTip(textLocalFile, textLocalFile.Text);
		}
	}

	// This is the double-click event handler for the local file label.
	// It attempts to open the local file with the default application.
	// This is a dirty little helper function, really, to support
	// testing and troubleshooting. No guts. No glory.
	private void OnDblClickLocalFile(object sender, EventArgs e) {
		// An empty box does nothing. Start failures are swallowed apart from a debug assert.
		if (textLocalFile.Text.Length > 0) {
			// Instantiate our process variable
			try {
				System.Diagnostics.Process process = new System.Diagnostics.Process();
				process.StartInfo.FileName = textLocalFile.Text;
				process.Start();
			}
			catch (Exception) {
				// No guts, no glory
				Debug.Assert(false);
			}
		}
	}

	private void OnChangeLocalFileText(object sender, EventArgs e) {
		if (inhibitChangeDetect > 0) return;
		// Keeps the tooltip showing the full path, which can be wider than the box.
		tt.SetToolTip(textLocalFile, textLocalFile.Text);
	}
	#endregion

	#region Output File Controls

	protected virtual void OnBtnOutputFile(object sender, EventArgs e) {
		// Capture is detected by index, as in OnChangeAction, so capture output defaults to .txt
		// and other output to .csv.
		if (cbAction.SelectedIndex == (int)EDeviceActions.Capture) {
			// The Capture action is selected, assume a txt file for output.
			sfDlg.FileName = textOutputFile.Text;
			sfDlg.DefaultExt = "txt";
			sfDlg.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*";
			sfDlg.FilterIndex = 1;
		}
		else {
			// Some other action is selected, assume a csv file for output.
			sfDlg.FileName = textOutputFile.Text;
			sfDlg.DefaultExt = "csv";
			sfDlg.Filter = "csv files (*.csv)|*.csv|All files (*.*)|*.*";
			sfDlg.FilterIndex = 1;
		}
		try {
			// GetDirectoryName throws on an invalid path; the catch reports it instead of leaving
			// the button dead. An empty box leaves the initial folder to the dialog.
			sfDlg.InitialDirectory = textOutputFile.Text.Length > 0 ? Path.GetDirectoryName(textOutputFile.Text) : "";
			if (sfDlg.ShowDialog(this) == DialogResult.OK) {
				textOutputFile.Text = sfDlg.FileName;
				// Remembers the chosen folder for later dialogs and default output names.
				APRegistry.DefaultDownloadDir = Path.GetDirectoryName(sfDlg.FileName);
			}
		}
		catch (Exception ex) {
			MessageBox.Show("An error occurred showing the dialog: " + ex.Message);
			Debug.Assert(false);
		}
	}

	// This is the double-click event handler for the output file label.
	// It attempts to open the output file with the default application.
	// This is a dirty little helper function, really, to support
	// testing and troubleshooting. No guts. No glory.
	private void OnDblClickOutputFile(object sender, EventArgs e) {
		if (textOutputFile.Text.Length > 0) {
			// Instantiate our process variable
			try {
				// Disposing releases only the process object; the launched application keeps
				// running.
				using (System.Diagnostics.Process process = new System.Diagnostics.Process()) {
					process.StartInfo.FileName = textOutputFile.Text;
					process.Start();
				}
			}
			catch (Exception) {
				// No guts, no glory
				Debug.Assert(false);
			}
		}
	}

	private void OnChangeOutputFileText(object sender, EventArgs e) {
		if (inhibitChangeDetect > 0) return;
		tt.SetToolTip(textOutputFile, textOutputFile.Text);
	}

	private void OnCheckOneFilePerDownload(object sender, EventArgs e) {
		try {
			EDeviceActions type = (EDeviceActions)Enum.Parse(typeof(EDeviceActions),
			  cbAction.Text);
		} catch {
		}
		// Unchecking or disabling the one-file checkbox disables the delimiter, since it only
		// names per-download files.
		textDelimiter.Enabled = checkOneFilePerDownload.Enabled && checkOneFilePerDownload.Checked;
	}

	#endregion
	protected override void OnOk(object sender, EventArgs e) {
		// The base class stores its schedule fields first.
		base.OnOk(sender, e);

		// The index casts rely on the list order set in OnFormLoad.
		task.Connection = (EConnections)cbConnection.SelectedIndex;

		// store the action and transfer info
		task.Action = cbAction.SelectedIndex;
		// A non-numeric offset keeps the old value.
		int value;
		// For example, "abc" keeps the old offset, while "-60" is stored as -60.
		if (!Int32.TryParse(textLocalTimeOffset.Text, out value)) value = task.LocalTimeOffset;
		task.LocalTimeOffset = value;
		task.LocalFile = textLocalFile.Text;
		task.RemoteFile = textRemoteFile.Text;
		task.DownloadType = (EDownloadTypes)cbDownloadType.SelectedIndex;
		task.Limit = checkLimit.Checked;
		// Starts from the current span so that a parse failure keeps it. The failure is only
		// traced, not shown.
		TimeSpan timeSpan = task.DownloadSpan;
		try {
			timeSpan = DeviceTask.StrToTimeSpan(textDownloadSpan.Text);
		}
		catch (Exception ex) {
			Trace.WriteLine(this.Name + ": " + ex.Message);
		}
		task.DownloadSpan = timeSpan;
		task.SeparateDateTime = checkSeparateDateTime.Checked;
		task.DownloadOutputFile = textOutputFile.Text;
		if (textOutputFile.Text.Length > 0) {
			// An empty output box leaves the remembered download folder unchanged.
			APRegistry.DefaultDownloadDir = Path.GetDirectoryName(textOutputFile.Text);
		}
		// A checked but disabled box is stored as false.
		task.RequiresLogin = checkRequiresLogin.Checked && checkRequiresLogin.Enabled;
		// The user name and password are stored whether or not login is required.
		task.UserName = textUserName.Text;
		task.Password = textPassword.Text;
		task.OneFilePerDownload = checkOneFilePerDownload.Checked;
		task.Delimiter = textDelimiter.Text;
	}


	} // class DeviceTaskDlg

} // namespace AutoPoll
