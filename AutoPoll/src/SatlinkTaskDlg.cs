/*
 * Edits a Satlink schedule entry's task on top of the device task dialog, using four connection
 * dialogs (direct serial, TCP/IP, redirector, modem) that keep port settings between openings.
 * OnFormLoad fills the protocol combo from the EProtocols names, wires handlers and fixes the
 * protocol to the task's. It then builds the dialogs from the task and runs the change handlers.
 * The SCP protocol forces library serial defaults into the dialogs. OnOk copies every dialog back
 * to the task and some lists and defaults to APRegistry.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Garvevex.SerialComm;
using Garvevex.Satlink;

namespace AutoPoll
{
	public class SatlinkTaskDlg : DeviceTaskDlg
	{
		// Required designer variable.
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// The edited task. The parameterless constructor makes a new one from an empty schedule
		/// entry; the other constructor casts the entry's task.
		/// </summary>
		private SatlinkTask SatlinkTask;

		/// <summary>
		/// The four connection dialogs stay null until InitializeConnectionDialogs runs in
		/// OnFormLoad. OnBtnConnection, UpdateConnectionDialogs and OnOk all dereference them.
		/// </summary>
		private SerialPortDlg dlgSerialPort;
        private SerialPortIPDlg dlgSerialPortIP;
        private RedirectorDlg dlgRedirector;
        private ModemDlg dlgModem;
		private System.Windows.Forms.ToolTip tt;

        public SatlinkTaskDlg()
        {
            // The counter makes the guarded change handlers ignore events raised while the
            // designer code runs.
            inhibitChangeDetect++;

            InitializeComponent();

            SatlinkTask = new SatlinkTask(new ScheduleEntry());

            inhibitChangeDetect--;
        }

		public SatlinkTaskDlg(ScheduleEntry sched) : base(sched)
		{
            inhibitChangeDetect++;

			InitializeComponent();

            SatlinkTask = (SatlinkTask)sched.Task;

            inhibitChangeDetect--;
		}

        protected override void OnFormLoad(object sender, System.EventArgs e)
        {
            base.OnFormLoad(sender, e);

            // Handlers are wired while the counter is raised. When setting cbProtocol.Text raises
            // SelectedIndexChanged, OnChangeProtocol returns at once instead of reaching
            // UpdateConnectionDialogs before the dialogs exist.
            inhibitChangeDetect++;

            if (!DesignMode)
            {
                // Enum.GetNames returns names in value order, so SelectedIndex equals the enum
                // value only while EProtocols values run 0, 1, 2 and so on;
                // UpdateConnectionDialogs relies on this.
                cbProtocol.DataSource = Enum.GetNames(typeof(EProtocols));
            }

            cbConnection.SelectedIndexChanged += new System.EventHandler(OnChangeConnection);
            btnConnection.Click += new EventHandler(OnBtnConnection);
            
            cbProtocol.SelectedIndexChanged += new System.EventHandler(OnChangeProtocol);
            btnProtocol.Click += new EventHandler(OnBtnProtocol);

            btnProtocol.Enabled = false;
            // The protocol is shown but fixed: the combo and its button are both disabled.
            cbProtocol.Text = SatlinkTask.Protocol.ToString();
            cbProtocol.Enabled = false;

            inhibitChangeDetect--;
            
            // Enabled unconditionally, so the password box follows only the require-login tick.
            checkRequiresLogin.Enabled = true;
            InitializeConnectionDialogs();
            InitializeProtocolDialogs();

            // Run explicitly once the counter is back to zero and the dialogs exist, so enabled
            // states and SCP locks match the loaded task.
            OnChangeConnection(null, null);
            OnChangeProtocol(null, null);
            OnChangeAction(null, null);

        }


        protected override void EnableDisableLoginControls()
        {
            // The user name box is always disabled here. The password is enabled only when
            // require-login is both enabled and ticked.
            textUserName.Enabled = false;
            textPassword.Enabled = checkRequiresLogin.Enabled && checkRequiresLogin.Checked;
        }

        private void InitializeConnectionDialogs()
        {
            dlgSerialPort = new SerialPortDlg();
            dlgSerialPort.PortName = SatlinkTask.port.PortName;
            dlgSerialPort.BaudRate = SatlinkTask.port.Settings.BaudRate;
            dlgSerialPort.DataBits = SatlinkTask.port.Settings.ByteSize;
            dlgSerialPort.Parity = SatlinkTask.port.Settings.Parity;
            dlgSerialPort.StopBits = SatlinkTask.port.Settings.StopBits;
            dlgSerialPort.FlowControl = SatlinkTask.port.DetailedSettings.FlowControl;

            dlgSerialPortIP = new SerialPortIPDlg();
            dlgSerialPortIP.IPAddress = SatlinkTask.portIP.IPAddress;
            dlgSerialPortIP.IPPort = SatlinkTask.portIP.IPPort;
            dlgSerialPortIP.Timeout = SatlinkTask.portIP.Timeout;

            dlgRedirector = new RedirectorDlg();
            dlgRedirector.UserName = SatlinkTask.portIP.RedirUserName;
            dlgRedirector.Password = SatlinkTask.portIP.RedirPassword;
            dlgRedirector.StationName = SatlinkTask.portIP.RedirStationName;
            // The redirector and TCP/IP dialogs both start from the one portIP.Timeout; OnOk
            // writes back whichever matches the selected connection.
            dlgRedirector.Timeout = SatlinkTask.portIP.Timeout;

            dlgModem = new ModemDlg();
            // The lists come from APRegistry while the selected entries come from this task; OnOk
            // writes the lists back.
            dlgModem.PhoneNumbers = APRegistry.PhoneNumbers;
            dlgModem.PhoneNumber = SatlinkTask.portModem.PhoneNumber;
            dlgModem.ConnectTimeout = SatlinkTask.portModem.ConnectTimeout;

            dlgModem.InitStrings = APRegistry.InitStrings;
            dlgModem.InitString = SatlinkTask.portModem.InitString;
            dlgModem.UseInitString = SatlinkTask.portModem.UseInitString;

            dlgModem.dlgSerialPort.PortName = SatlinkTask.portModem.PortName;
            dlgModem.dlgSerialPort.BaudRate = SatlinkTask.portModem.Settings.BaudRate;
            dlgModem.dlgSerialPort.DataBits = SatlinkTask.portModem.Settings.ByteSize;
            dlgModem.dlgSerialPort.Parity = SatlinkTask.portModem.Settings.Parity;
            dlgModem.dlgSerialPort.StopBits = SatlinkTask.portModem.Settings.StopBits;
            dlgModem.dlgSerialPort.FlowControl = SatlinkTask.portModem.DetailedSettings.FlowControl;

        }

        private void InitializeProtocolDialogs()
        {
        }

        protected override void OnChangeConnection(object sender, System.EventArgs e)
        {
            if (inhibitChangeDetect > 0)
                return;

            base.OnChangeConnection(sender, e);

            UpdateProtocolDialogs();

        }

        protected void OnBtnConnection(object sender, EventArgs e)
        {
            // The designer fills the combo with Direct, Modem and TCPIP, in that order, and each
            // case compares the index with an EConnections value.
            switch (cbConnection.SelectedIndex)
            {   // this must match the order of Enum EConnections
                case (int)EConnections.Direct:
                    dlgSerialPort.ShowDialog();
                    break;
                case (int)EConnections.Modem:
                    dlgModem.ShowDialog();
                    break;
                case (int)EConnections.Redirector:
                    // Only the Redirector and TCPIP cases check the result. On OK they also save
                    // their values to APRegistry, and both write the shared APRegistry.Timeout.
                    // Direct and Modem values are read later by OnOk.
                    if (dlgRedirector.ShowDialog() == DialogResult.OK)
                    {   // user pressed okay
                        APRegistry.RedirectorUserName = dlgRedirector.UserName;
                        APRegistry.RedirectorPassword = dlgRedirector.Password;
                        APRegistry.Timeout = dlgRedirector.Timeout;

                    }
                    break;
                case (int)EConnections.TCPIP:
                    if (dlgSerialPortIP.ShowDialog() == DialogResult.OK)
                    {
                        APRegistry.IPAddress = dlgSerialPortIP.IPAddress;
                        APRegistry.IPPort = dlgSerialPortIP.IPPort;
                        APRegistry.Timeout = dlgSerialPortIP.Timeout;
                    }
                    break;
            }

            UpdateProtocolDialogs();

        }

        private void OnChangeProtocol(object sender, EventArgs e)
        {
            if (inhibitChangeDetect > 0)
                return;

            // this must match the order of Enum EProtocols
            UpdateConnectionDialogs();
        }

        protected void UpdateConnectionDialogs()
        {
            // For the SCP protocol the serial line settings are forced from library defaults
            // and locked against editing; other protocols leave them untouched, including any
            // earlier lock.
            if (cbProtocol.SelectedIndex == (int)EProtocols.SCP)
            {
                // Separate library settings objects supply the direct and modem defaults, so the
                // two serial dialogs can receive different values.
                Garvevex.SCP.SatlinkDirectSettings direct = new Garvevex.SCP.SatlinkDirectSettings();
                Garvevex.SCP.SatlinkModemSettings modem = new Garvevex.SCP.SatlinkModemSettings();

                dlgSerialPort.BaudRate = direct.BasicSettings.BaudRate;
                dlgSerialPort.textBaudRate.Enabled = false;
                dlgModem.dlgSerialPort.BaudRate = modem.BasicSettings.BaudRate;
                dlgModem.dlgSerialPort.textBaudRate.Enabled = false;

                dlgSerialPort.DataBits = direct.BasicSettings.ByteSize;
                dlgSerialPort.cbDataBits.Enabled = false;
                dlgModem.dlgSerialPort.DataBits = modem.BasicSettings.ByteSize;
                dlgModem.dlgSerialPort.cbDataBits.Enabled = false;

                dlgSerialPort.Parity = direct.BasicSettings.Parity;
                dlgSerialPort.cbParity.Enabled = false;
                dlgModem.dlgSerialPort.Parity = modem.BasicSettings.Parity;
                dlgModem.dlgSerialPort.cbParity.Enabled = false;

                dlgSerialPort.StopBits = direct.BasicSettings.StopBits;
                dlgSerialPort.cbStopBits.Enabled = false;
                dlgModem.dlgSerialPort.StopBits = modem.BasicSettings.StopBits;
                dlgModem.dlgSerialPort.cbStopBits.Enabled = false;

                // Direct flow control is forced to None and locked. The modem dialog keeps its
                // flow-control value and has that combo enabled.
                dlgSerialPort.FlowControl = FlowControl.None;
                dlgSerialPort.cbFlowControl.Enabled = false;
                dlgModem.dlgSerialPort.cbFlowControl.Enabled = true;
            }

        }
        protected void UpdateProtocolDialogs()
        {
        }

        protected void OnBtnProtocol(object sender, EventArgs e)
        {
            // Only reapplies the SCP locks; the button is disabled in OnFormLoad.
            UpdateConnectionDialogs();

        }

        protected override void OnChangeAction(object sender, EventArgs e)
        {
            if (inhibitChangeDetect > 0)
                return;

            base.OnChangeAction(sender, e);

            // The remote-file box is disabled after the base action logic, for every action.
            textRemoteFile.Enabled = false;
        }


        protected override void OnOk(object sender, System.EventArgs e)
        {
            base.OnOk(sender, e);

            // All four dialogs are copied back whatever the selected connection, so the task also
            // keeps settings for unused connection types.
            SatlinkTask.port.PortName = dlgSerialPort.PortName;
            SatlinkTask.port.Settings.BaudRate = dlgSerialPort.BaudRate;
            SatlinkTask.port.Settings.ByteSize = (byte)dlgSerialPort.DataBits;
            SatlinkTask.port.Settings.Parity = dlgSerialPort.Parity;
            SatlinkTask.port.Settings.StopBits = dlgSerialPort.StopBits;
            SatlinkTask.port.DetailedSettings.FlowControl = dlgSerialPort.FlowControl;

            SatlinkTask.portIP.IPAddress = dlgSerialPortIP.IPAddress;
            SatlinkTask.portIP.IPPort = dlgSerialPortIP.IPPort;
            SatlinkTask.portIP.RedirUserName = dlgRedirector.UserName;
            SatlinkTask.portIP.RedirPassword = dlgRedirector.Password;
            SatlinkTask.portIP.RedirStationName = dlgRedirector.StationName;
            // TCPIP takes the IP dialog's timeout and turns the redirector off. Every other
            // selection, including Direct and Modem, takes the redirector dialog's timeout and
            // turns it on.
            if ((int)EConnections.TCPIP == cbConnection.SelectedIndex)
            {
                SatlinkTask.portIP.Timeout = dlgSerialPortIP.Timeout;
                SatlinkTask.portIP.UseRedirector = false;
            }
            else
            {
                SatlinkTask.portIP.Timeout = dlgRedirector.Timeout;
                SatlinkTask.portIP.UseRedirector = true;
            }

            SatlinkTask.portModem.PhoneNumber = dlgModem.PhoneNumber;
            // The phone-number and init-string lists go back to APRegistry, where
            // InitializeConnectionDialogs reads them next time. The modem port name is saved there
            // too.
            APRegistry.PhoneNumbers = dlgModem.PhoneNumbers;
            SatlinkTask.portModem.ConnectTimeout = dlgModem.ConnectTimeout;
            SatlinkTask.portModem.InitString = dlgModem.InitString;
            APRegistry.InitStrings = dlgModem.InitStrings;
            SatlinkTask.portModem.UseInitString = dlgModem.UseInitString;

            SatlinkTask.portModem.PortName = dlgModem.dlgSerialPort.PortName;
            APRegistry.ModemPortName = dlgModem.dlgSerialPort.PortName;
            SatlinkTask.portModem.Settings.BaudRate = dlgModem.dlgSerialPort.BaudRate;
            SatlinkTask.portModem.Settings.ByteSize = (byte)dlgModem.dlgSerialPort.DataBits;
            SatlinkTask.portModem.Settings.Parity = dlgModem.dlgSerialPort.Parity;
            SatlinkTask.portModem.Settings.StopBits = dlgModem.dlgSerialPort.StopBits;
            SatlinkTask.portModem.DetailedSettings.FlowControl = dlgModem.dlgSerialPort.FlowControl;

        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// components owns the tooltip, so disposing it releases the tooltip with the form.
			if( disposing )
			{
				if(components != null)
					components.Dispose();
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
            this.tt = new System.Windows.Forms.ToolTip(this.components);
            this.gbConnection.SuspendLayout();
            this.gbAction.SuspendLayout();
            this.gbSchedule.SuspendLayout();
            this.SuspendLayout();
            // 
            // cbConnection
            // 
            this.cbConnection.Items.AddRange(new object[] {
            "Direct",
            "Modem",
            "TCPIP"});
            // 
            // gbAction
            // 
            this.gbAction.Size = new System.Drawing.Size(304, 351);
            // 
            // textOutputFile
            // 
            this.textOutputFile.Text = "d:\\Incoming\\Satlink.csv";
            // 
            // textDownloadSpan
            // 
            this.textDownloadSpan.Text = "01:00:00";
            // 
            // textLocalTimeOffset
            // 
            this.textLocalTimeOffset.Text = "0";
            // 
            // textRemoteFile
            // 
            this.textRemoteFile.Text = "setup.txt";
            // 
            // textLocalFile
            // 
            this.textLocalFile.Text = "setup.txt";
            // 
            // textDelimiter
            // 
            this.textDelimiter.Text = "-";
            // 
            // checkLimit
            // 
            this.checkLimit.Checked = true;
            this.checkLimit.CheckState = System.Windows.Forms.CheckState.Checked;
            // 
            // dtpInterval
            // 
            this.dtpInterval.Value = new System.DateTime(2008, 7, 1, 4, 0, 0, 0);
            // 
            // dtpTime
            // 
            this.dtpTime.Value = new System.DateTime(2008, 7, 1, 0, 0, 0, 0);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(435, 375);
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(354, 375);
            // 
            // SatlinkTaskDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(523, 410);
            this.Name = "SatlinkTaskDlg";
            this.Text = "Satlink Task Properties";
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
