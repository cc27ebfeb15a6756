/*
 * A dialog whose public properties read and write its check boxes and text boxes directly, so
 * values set by a caller appear in the controls and the user's edits are read back from them.
 * UpdateData sets which fields are enabled from the current check states. It runs at construction,
 * on form load, on clicks of three check boxes, and from the setters of those same three
 * properties. The broadcast port and suppress-header box depend on broadcasts being enabled. The
 * text-header box also needs headers not suppressed. The redirector address and port depend on the
 * custom-address box.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace AutoPoll
{
	public class OptionsDlg : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.CheckBox checkAutoLoadSetup;
		private System.Windows.Forms.CheckBox checkAutoEventLog;
		private System.Windows.Forms.ToolTip tt;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox textBroadcastIPPort;
		private System.Windows.Forms.CheckBox checkEnableBroadcasts;
		private System.Windows.Forms.CheckBox checkSuppressBroadcastHeaders;
		private System.Windows.Forms.CheckBox checkUseTextBroadcastHeader;
        private System.Windows.Forms.GroupBox groupBroadcasts;
		private System.Windows.Forms.GroupBox groupEventLog;
		private System.Windows.Forms.CheckBox checkUseCustomRedirectorAddress;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox textRedirIPAddress;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textRedirIPPort;
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// components holds the tooltip, so it is disposed only on the managed path before the
			// base form cleans up.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OptionsDlg));
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOk = new System.Windows.Forms.Button();
			this.checkAutoLoadSetup = new System.Windows.Forms.CheckBox();
			this.checkAutoEventLog = new System.Windows.Forms.CheckBox();
			this.tt = new System.Windows.Forms.ToolTip(this.components);
			this.textBroadcastIPPort = new System.Windows.Forms.TextBox();
			this.checkEnableBroadcasts = new System.Windows.Forms.CheckBox();
			this.checkSuppressBroadcastHeaders = new System.Windows.Forms.CheckBox();
			this.checkUseTextBroadcastHeader = new System.Windows.Forms.CheckBox();
			this.checkUseCustomRedirectorAddress = new System.Windows.Forms.CheckBox();
			this.textRedirIPPort = new System.Windows.Forms.TextBox();
			this.textRedirIPAddress = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBroadcasts = new System.Windows.Forms.GroupBox();
			this.groupEventLog = new System.Windows.Forms.GroupBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.groupBroadcasts.SuspendLayout();
			this.groupEventLog.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(178, 353);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// btnOk
			// 
			this.btnOk.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOk.Location = new System.Drawing.Point(97, 353);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(75, 23);
			this.btnOk.TabIndex = 1;
			this.btnOk.Text = "Ok";
			this.btnOk.UseVisualStyleBackColor = true;
			// 
			// checkAutoLoadSetup
			// 
			this.checkAutoLoadSetup.AutoSize = true;
			this.checkAutoLoadSetup.Location = new System.Drawing.Point(19, 19);
			this.checkAutoLoadSetup.Name = "checkAutoLoadSetup";
			this.checkAutoLoadSetup.Size = new System.Drawing.Size(169, 17);
			this.checkAutoLoadSetup.TabIndex = 3;
			this.checkAutoLoadSetup.Text = "Auto load last setup on startup";
			this.tt.SetToolTip(this.checkAutoLoadSetup, "When checked, the last setup opened will be opened the next time the application " +
					"starts. ");
			this.checkAutoLoadSetup.UseVisualStyleBackColor = true;
			// 
			// checkAutoEventLog
			// 
			this.checkAutoEventLog.AutoSize = true;
			this.checkAutoEventLog.Location = new System.Drawing.Point(19, 42);
			this.checkAutoEventLog.Name = "checkAutoEventLog";
			this.checkAutoEventLog.Size = new System.Drawing.Size(156, 17);
			this.checkAutoEventLog.TabIndex = 4;
			this.checkAutoEventLog.Text = "Enable event log on startup";
			this.tt.SetToolTip(this.checkAutoEventLog, "When checked, event logging is enabled on app startup");
			this.checkAutoEventLog.UseVisualStyleBackColor = true;
			// 
			// textBroadcastIPPort
			// 
			this.textBroadcastIPPort.Location = new System.Drawing.Point(83, 48);
			this.textBroadcastIPPort.Name = "textBroadcastIPPort";
			this.textBroadcastIPPort.Size = new System.Drawing.Size(64, 20);
			this.textBroadcastIPPort.TabIndex = 11;
			this.tt.SetToolTip(this.textBroadcastIPPort, "The IP port on which to listen for clients desiring broadcasts");
			// 
			// checkEnableBroadcasts
			// 
			this.checkEnableBroadcasts.AutoSize = true;
			this.checkEnableBroadcasts.Location = new System.Drawing.Point(19, 25);
			this.checkEnableBroadcasts.Name = "checkEnableBroadcasts";
			this.checkEnableBroadcasts.Size = new System.Drawing.Size(114, 17);
			this.checkEnableBroadcasts.TabIndex = 10;
			this.checkEnableBroadcasts.Text = "Enable broadcasts";
			this.tt.SetToolTip(this.checkEnableBroadcasts, "When checked, all data generated by tasks is broadcast to clients connected on th" +
					"e specified port");
			this.checkEnableBroadcasts.UseVisualStyleBackColor = true;
			this.checkEnableBroadcasts.Click += new System.EventHandler(this.OnEnableBroadcasts);
			// 
			// checkSuppressBroadcastHeaders
			// 
			this.checkSuppressBroadcastHeaders.AutoSize = true;
			this.checkSuppressBroadcastHeaders.Location = new System.Drawing.Point(37, 74);
			this.checkSuppressBroadcastHeaders.Name = "checkSuppressBroadcastHeaders";
			this.checkSuppressBroadcastHeaders.Size = new System.Drawing.Size(172, 17);
			this.checkSuppressBroadcastHeaders.TabIndex = 13;
			this.checkSuppressBroadcastHeaders.Text = "Suppress header in broadcasts";
			this.tt.SetToolTip(this.checkSuppressBroadcastHeaders, "When checked, don\'t include header on broadcasts (useful to view reports in termi" +
					"nal connection)");
			this.checkSuppressBroadcastHeaders.UseVisualStyleBackColor = true;
			this.checkSuppressBroadcastHeaders.Click += new System.EventHandler(this.OnSuppressHeader);
			// 
			// checkUseTextBroadcastHeader
			// 
			this.checkUseTextBroadcastHeader.AutoSize = true;
			this.checkUseTextBroadcastHeader.Location = new System.Drawing.Point(37, 97);
			this.checkUseTextBroadcastHeader.Name = "checkUseTextBroadcastHeader";
			this.checkUseTextBroadcastHeader.Size = new System.Drawing.Size(101, 17);
			this.checkUseTextBroadcastHeader.TabIndex = 14;
			this.checkUseTextBroadcastHeader.Text = "Use text header";
			this.tt.SetToolTip(this.checkUseTextBroadcastHeader, "When checked, the header output consists of text (not binary)");
			this.checkUseTextBroadcastHeader.UseVisualStyleBackColor = true;
			// 
			// checkUseCustomRedirectorAddress
			// 
			this.checkUseCustomRedirectorAddress.AutoSize = true;
			this.checkUseCustomRedirectorAddress.Location = new System.Drawing.Point(19, 19);
			this.checkUseCustomRedirectorAddress.Name = "checkUseCustomRedirectorAddress";
			this.checkUseCustomRedirectorAddress.Size = new System.Drawing.Size(143, 17);
			this.checkUseCustomRedirectorAddress.TabIndex = 3;
			this.checkUseCustomRedirectorAddress.Text = "Custom address and port";
			this.tt.SetToolTip(this.checkUseCustomRedirectorAddress, "When checked, use the provided IP address and IP port when connecting to the Sutr" +
					"on Redirector");
			this.checkUseCustomRedirectorAddress.UseVisualStyleBackColor = true;
			this.checkUseCustomRedirectorAddress.Click += new System.EventHandler(this.OnCustomAddressAndPort);
			// 
			// textRedirIPPort
			// 
			this.textRedirIPPort.Location = new System.Drawing.Point(87, 73);
			this.textRedirIPPort.Name = "textRedirIPPort";
			this.textRedirIPPort.Size = new System.Drawing.Size(139, 20);
			this.textRedirIPPort.TabIndex = 13;
			this.tt.SetToolTip(this.textRedirIPPort, "The IP port on which to listen for clients desiring broadcasts");
			// 
			// textRedirIPAddress
			// 
			this.textRedirIPAddress.Location = new System.Drawing.Point(87, 47);
			this.textRedirIPAddress.Name = "textRedirIPAddress";
			this.textRedirIPAddress.Size = new System.Drawing.Size(139, 20);
			this.textRedirIPAddress.TabIndex = 15;
			this.tt.SetToolTip(this.textRedirIPAddress, "The IP port on which to listen for clients desiring broadcasts");
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(36, 51);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(41, 13);
			this.label1.TabIndex = 12;
			this.label1.Text = "IP port:";
			// 
			// groupBroadcasts
			// 
			this.groupBroadcasts.Controls.Add(this.label1);
			this.groupBroadcasts.Controls.Add(this.checkUseTextBroadcastHeader);
			this.groupBroadcasts.Controls.Add(this.checkEnableBroadcasts);
			this.groupBroadcasts.Controls.Add(this.checkSuppressBroadcastHeaders);
			this.groupBroadcasts.Controls.Add(this.textBroadcastIPPort);
			this.groupBroadcasts.Location = new System.Drawing.Point(12, 210);
			this.groupBroadcasts.Name = "groupBroadcasts";
			this.groupBroadcasts.Size = new System.Drawing.Size(241, 131);
			this.groupBroadcasts.TabIndex = 15;
			this.groupBroadcasts.TabStop = false;
			this.groupBroadcasts.Text = "TCP/IP Broadcasts";
			// 
			// groupEventLog
			// 
			this.groupEventLog.Controls.Add(this.checkAutoLoadSetup);
			this.groupEventLog.Controls.Add(this.checkAutoEventLog);
			this.groupEventLog.Location = new System.Drawing.Point(12, 12);
			this.groupEventLog.Name = "groupEventLog";
			this.groupEventLog.Size = new System.Drawing.Size(241, 76);
			this.groupEventLog.TabIndex = 16;
			this.groupEventLog.TabStop = false;
			this.groupEventLog.Text = "Startup";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.textRedirIPAddress);
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.textRedirIPPort);
			this.groupBox1.Controls.Add(this.checkUseCustomRedirectorAddress);
			this.groupBox1.Location = new System.Drawing.Point(12, 94);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(241, 110);
			this.groupBox1.TabIndex = 17;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Redirector";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(23, 50);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(60, 13);
			this.label3.TabIndex = 16;
			this.label3.Text = "IP address:";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(23, 76);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(41, 13);
			this.label2.TabIndex = 14;
			this.label2.Text = "IP port:";
			// 
			// OptionsDlg
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(265, 388);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.groupEventLog);
			this.Controls.Add(this.groupBroadcasts);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOk);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "OptionsDlg";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Options";
			this.Load += new System.EventHandler(this.OnLoadForm);
			this.groupBroadcasts.ResumeLayout(false);
			this.groupBroadcasts.PerformLayout();
			this.groupEventLog.ResumeLayout(false);
			this.groupEventLog.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		public bool AutoLoadSetup
		{
			get { return checkAutoLoadSetup.Checked; }
			set { checkAutoLoadSetup.Checked = value; }
		}

		public bool AutoEventLog
		{
			get { return checkAutoEventLog.Checked; }
			set { checkAutoEventLog.Checked = value; }
		}

		public bool CustomRedirectorAddressAndPort
		{
			get { return checkUseCustomRedirectorAddress.Checked; }
			// Setting Checked from code raises no Click, so UpdateData is called here to refresh
			// the address and port boxes.
			set { checkUseCustomRedirectorAddress.Checked = value; UpdateData(); }
		}

		public string CustomRedirectorAddress
		{
			get	{ return textRedirIPAddress.Text; }
			set { textRedirIPAddress.Text = value.ToString(); }
		}

		public int CustomRedirectorPort
		{
			// Convert.ToInt32 throws FormatException for empty or non-numeric text and
			// OverflowException outside the int range.
			get { return Convert.ToInt32(textRedirIPPort.Text); }
			set { textRedirIPPort.Text = value.ToString(); }
		}

		public bool EnableBroadcast
		{
			get { return checkEnableBroadcasts.Checked; }
			set { checkEnableBroadcasts.Checked = value; UpdateData(); }
		}

		public int BroadcastIPPort
		{
			get
			{
				// Same parsing rules as CustomRedirectorPort: text such as "abc" throws instead of
				// returning a default.
				return Convert.ToInt32(textBroadcastIPPort.Text);
			}
			set
			{
				textBroadcastIPPort.Text = value.ToString();
			}
		}

		public bool SuppressBroadcastHeader
		{
			get
			{
				return checkSuppressBroadcastHeaders.Checked;
			}
			set
			{
				checkSuppressBroadcastHeaders.Checked = value;
				// The text-header box's Enabled state depends on this value, so it is refreshed
				// here as well.
				UpdateData();
			}
		}

		public bool UseTextBroadcastHeaders
		{
			get
			{
				return checkUseTextBroadcastHeader.Checked;
			}
			set
			{
				checkUseTextBroadcastHeader.Checked = value;
			}
		}


		public OptionsDlg()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Runs before any property is assigned; with every box unchecked, the broadcast and
			// redirector fields start disabled.
			UpdateData();
		}
 
		private void OnLoadForm(object sender, System.EventArgs e)
		{
			UpdateData();
		}

		private void OnEnableBroadcasts(object sender, System.EventArgs e)
		{
			UpdateData();
		}

		private void OnSuppressHeader(object sender, System.EventArgs e)
		{
			UpdateData();
		}

		private void OnCustomAddressAndPort(object sender, System.EventArgs e)
		{
			UpdateData();
		}

		private void UpdateData()
		{
			textBroadcastIPPort.Enabled = EnableBroadcast;
			checkSuppressBroadcastHeaders.Enabled = EnableBroadcast;
			// Example: broadcasts on and suppress on leave the port and suppress boxes enabled but
			// disable the text-header box.
			checkUseTextBroadcastHeader.Enabled = EnableBroadcast && !SuppressBroadcastHeader;
			textRedirIPAddress.Enabled = CustomRedirectorAddressAndPort;
			textRedirIPPort.Enabled = CustomRedirectorAddressAndPort;
		}
	}
}
