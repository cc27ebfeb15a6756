/*
 * Edits the schedule entry of an XpertTask or one of its subclasses. The constructor casts the
 * task and adds the content controls. OnFormLoad fills the protocol and content lists from the
 * task and copies the task's port and Modbus settings into private connection dialogs. The
 * connection and protocol buttons only show those dialogs, and OnOk copies every dialog's values
 * back into the task, so OnOk relies on OnFormLoad having created them. While lists are filled,
 * the inhibitChangeDetect counter makes the change handlers return early.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Garvevex.SerialComm;
using Garvevex.Modbus;

namespace AutoPoll
{
    /// <summary>
    /// Dialog of the command-line loggers: Radar, Bubbler and Satlink3 entries open through their
    /// subclasses, Xpert and Alpha entries through this class itself. Adds the connection dialogs,
    /// the task's protocol list (with the Modbus settings when an Xpert task uses Modbus) and, for
    /// a MonitorTask, the download content and the include-header option.
    /// </summary>
    public class MonitorTaskDlg : DeviceTaskDlg
    {
        /// <summary>
        /// These sit in the base dialog's action group, below its own controls, and are hidden when
        /// the task is not a MonitorTask.
        /// </summary>
        protected Label lblContent;
        protected ComboBox cbContent;
        protected CheckBox checkIncludeHeader;

        /// <summary>
        /// Holds the same object as monitorTask when the task is a MonitorTask; it is kept
        /// separately because the Modbus settings belong to XpertTask.
        /// </summary>
        protected XpertTask xpertTask;
        /// <summary>
        /// Null for Xpert and Alpha tasks, which have no content or header.
        /// </summary>
        protected MonitorTask monitorTask;

        /// <summary>
        /// These dialogs hold the edited connection values between showings; the task is changed
        /// only when OnOk copies them back.
        /// </summary>
        private SerialPortDlg dlgSerialPort;
        private SerialPortIPDlg dlgSerialPortIP;
        private RedirectorDlg dlgRedirector;
        private ModemDlg dlgModem;
        private SerialMasterDlg dlgModbus;

        public MonitorTaskDlg(ScheduleEntry sched)
            : base(sched)
        {
            // The change handlers return while this counter is above zero, so nothing set up
            // during construction counts as a user change.
            inhibitChangeDetect++;

            // A direct cast, so an entry whose task is not an XpertTask throws here; the as-cast
            // below leaves monitorTask null for Xpert and Alpha tasks.
            xpertTask = (XpertTask)sched.Task;
            monitorTask = sched.Task as MonitorTask;
            InitializeComponent();

            cbConnection.SelectedIndexChanged += new EventHandler(OnChangeConnection);
            btnConnection.Click += new EventHandler(OnBtnConnection);
            cbProtocol.SelectedIndexChanged += new EventHandler(OnChangeProtocol);
            btnProtocol.Click += new EventHandler(OnBtnProtocol);

            inhibitChangeDetect--;
        }

        /// <summary>
        /// Enlarges the action group and the form and moves OK and Cancel down to make room for the
        /// content row and the header box.
        /// </summary>
        private void InitializeComponent()
        {
            lblContent = new Label();
            cbContent = new ComboBox();
            checkIncludeHeader = new CheckBox();
            gbAction.SuspendLayout();
            SuspendLayout();

            lblContent.AutoSize = true;
            lblContent.Location = new Point(75, 234);
            lblContent.Name = "lblContent";
            lblContent.Text = "Content:";
            cbContent.DropDownStyle = ComboBoxStyle.DropDownList;
            cbContent.Location = new Point(128, 231);
            cbContent.Name = "cbContent";
            cbContent.Size = new Size(160, 21);
            checkIncludeHeader.AutoSize = true;
            checkIncludeHeader.Location = new Point(128, 257);
            checkIncludeHeader.Name = "checkIncludeHeader";
            checkIncludeHeader.Text = "Include header";
            gbAction.Controls.Add(lblContent);
            gbAction.Controls.Add(cbContent);
            gbAction.Controls.Add(checkIncludeHeader);
            gbAction.Size = new Size(304, 351);
            btnOk.Location = new Point(354, 375);
            btnCancel.Location = new Point(435, 375);
            ClientSize = new Size(523, 410);

            gbAction.ResumeLayout(false);
            gbAction.PerformLayout();
            ResumeLayout(false);
        }

        protected override void OnFormLoad(object sender, EventArgs e)
        {
            base.OnFormLoad(sender, e);

            inhibitChangeDetect++;
            // The lists come from the task's virtual methods, so a subclass can offer its own
            // protocols or a different number of measurements.
            if (monitorTask != null)
            {
                cbProtocol.DataSource = monitorTask.GetProtocols();
                cbContent.DataSource = monitorTask.GetCmdLineDownloadContents();
                // With 16 group fields the list has 18 entries (indices 0 to 17), so a stored
                // Content of 18 or more is not selected and the combo keeps its own selection.
                if (monitorTask.Content < cbContent.Items.Count)
                    cbContent.SelectedIndex = monitorTask.Content;
                checkIncludeHeader.Checked = monitorTask.IncludeHeader;
            }
            else
            {
                // Without a MonitorTask the names come from whatever enum type the task's Protocol
                // value has.
                cbProtocol.DataSource = Enum.GetNames(task.Protocol.GetType());
                lblContent.Visible = false;
                cbContent.Visible = false;
                checkIncludeHeader.Visible = false;
            }
            // The stored protocol is selected by its name, still inside the inhibit, so no change
            // handler reacts to it.
            cbProtocol.Text = task.Protocol.ToString();
            inhibitChangeDetect--;

            InitializeConnectionDialogs();

            // Called directly once the counter is back at zero, so the enabled states match the
            // loaded values.
            OnChangeConnection(null, null);
            OnChangeProtocol(null, null);
            OnChangeAction(null, null);
        }

        /// <summary>
        /// Every kind of connection is loaded, not only the selected one, so switching the
        /// connection combo keeps each kind's own values.
        /// </summary>
        private void InitializeConnectionDialogs()
        {
            dlgSerialPort = new SerialPortDlg();
            dlgSerialPort.PortName = task.port.PortName;
            dlgSerialPort.BaudRate = task.port.Settings.BaudRate;
            dlgSerialPort.DataBits = task.port.Settings.ByteSize;
            dlgSerialPort.Parity = task.port.Settings.Parity;
            dlgSerialPort.StopBits = task.port.Settings.StopBits;
            dlgSerialPort.FlowControl = task.port.DetailedSettings.FlowControl;

            dlgSerialPortIP = new SerialPortIPDlg();
            dlgSerialPortIP.IPAddress = task.portIP.IPAddress;
            dlgSerialPortIP.IPPort = task.portIP.IPPort;
            dlgSerialPortIP.Timeout = task.portIP.Timeout;

            dlgRedirector = new RedirectorDlg();
            dlgRedirector.UserName = task.portIP.RedirUserName;
            dlgRedirector.Password = task.portIP.RedirPassword;
            dlgRedirector.StationName = task.portIP.RedirStationName;
            dlgRedirector.Timeout = task.portIP.Timeout;

            dlgModem = new ModemDlg();
            // The phone number and init string lists are shared through APRegistry and are written
            // back there in OnOk.
            dlgModem.PhoneNumbers = APRegistry.PhoneNumbers;
            dlgModem.PhoneNumber = task.portModem.PhoneNumber;
            dlgModem.ConnectTimeout = task.portModem.ConnectTimeout;
            dlgModem.InitStrings = APRegistry.InitStrings;
            dlgModem.InitString = task.portModem.InitString;
            dlgModem.UseInitString = task.portModem.UseInitString;
            dlgModem.dlgSerialPort.PortName = task.portModem.PortName;
            dlgModem.dlgSerialPort.BaudRate = task.portModem.Settings.BaudRate;
            dlgModem.dlgSerialPort.DataBits = task.portModem.Settings.ByteSize;
            dlgModem.dlgSerialPort.Parity = task.portModem.Settings.Parity;
            dlgModem.dlgSerialPort.StopBits = task.portModem.Settings.StopBits;
            dlgModem.dlgSerialPort.FlowControl = task.portModem.DetailedSettings.FlowControl;

            dlgModbus = new SerialMasterDlg();
            // The Modbus settings are loaded for every task, even when the protocol button stays
            // disabled.
            dlgModbus.DeviceID = xpertTask.mbMaster.DeviceID;
            dlgModbus.Protocol = xpertTask.mbMaster.Protocol;
            dlgModbus.SlaveTimeout = xpertTask.mbMaster.TimeoutMS;
            dlgModbus.RTSPreTxDelay = xpertTask.mbMaster.RTSPreTxDelayMS;
            dlgModbus.RTSPostTxDelay = xpertTask.mbMaster.RTSPostTxDelayMS;
            dlgModbus.WaitDSR = xpertTask.mbMaster.WaitForDSR;
            dlgModbus.WaitCTS = xpertTask.mbMaster.WaitForCTS;
        }

        /// <summary>
        /// The combo index is compared with EConnections values; any other index shows nothing.
        /// </summary>
        protected void OnBtnConnection(object sender, EventArgs e)
        {
            // As in the other task dialogs, accepted IP and redirector values become the defaults.
            switch (cbConnection.SelectedIndex)
            {
                case (int)EConnections.Direct:
                    dlgSerialPort.ShowDialog(this);
                    break;
                case (int)EConnections.Modem:
                    dlgModem.ShowDialog(this);
                    break;
                case (int)EConnections.TCPIP:
                    // Only an OK result copies the values into APRegistry; the task itself gets
                    // them in OnOk.
                    if (dlgSerialPortIP.ShowDialog(this) == DialogResult.OK)
                    {
                        APRegistry.IPAddress = dlgSerialPortIP.IPAddress;
                        APRegistry.IPPort = dlgSerialPortIP.IPPort;
                        APRegistry.Timeout = dlgSerialPortIP.Timeout;
                    }
                    break;
                case (int)EConnections.Redirector:
                    if (dlgRedirector.ShowDialog(this) == DialogResult.OK)
                    {
                        APRegistry.RedirectorUserName = dlgRedirector.UserName;
                        APRegistry.RedirectorPassword = dlgRedirector.Password;
                        APRegistry.Timeout = dlgRedirector.Timeout;
                    }
                    break;
            }
        }

        private bool IsModbus()
        {
            // True only for a task that is not a MonitorTask and whose protocol text matches the
            // Modbus name; comparing text works while the list is still being bound.
            return monitorTask == null && cbProtocol.Text == Garvevex.Xpert.EProtocols.Modbus.ToString();
        }

        protected virtual void OnChangeProtocol(object sender, EventArgs e)
        {
            if (inhibitChangeDetect > 0)
                return;

            // The protocol button opens only the Modbus settings, so it is enabled only for
            // Modbus.
            btnProtocol.Enabled = IsModbus();
        }

        protected void OnBtnProtocol(object sender, EventArgs e)
        {
            if (IsModbus())
                dlgModbus.ShowDialog(this);
        }

        protected override void OnChangeAction(object sender, EventArgs e)
        {
            if (inhibitChangeDetect > 0)
                return;

            base.OnChangeAction(sender, e);

            // Content and header apply only to the download action, so both are disabled for any
            // other action.
            bool download = cbAction.SelectedIndex == (int)EDeviceActions.DownloadLog;
            cbContent.Enabled = download;
            checkIncludeHeader.Enabled = download;
        }

        protected override void OnOk(object sender, EventArgs e)
        {
            // The base writes the schedule values first; the task's own settings follow.
            base.OnOk(sender, e);

            // SelectedIndex below zero means an empty protocol text, which Enum.Parse would
            // reject.
            if (cbProtocol.SelectedIndex >= 0)
                task.Protocol = (Enum)Enum.Parse(task.Protocol.GetType(), cbProtocol.Text);
            if (monitorTask != null)
            {
                // The index is stored as Content: 0 keeps all rows, 1 keeps the measurement rows,
                // and 2 keeps only M1, as in the list MonitorTask builds.
                if (cbContent.SelectedIndex >= 0)
                    monitorTask.Content = cbContent.SelectedIndex;
                monitorTask.IncludeHeader = checkIncludeHeader.Checked;
            }

            // All connection kinds are written back whichever one is selected.
            task.port.PortName = dlgSerialPort.PortName;
            task.port.Settings.BaudRate = dlgSerialPort.BaudRate;
            task.port.Settings.ByteSize = (byte)dlgSerialPort.DataBits;
            task.port.Settings.Parity = dlgSerialPort.Parity;
            task.port.Settings.StopBits = dlgSerialPort.StopBits;
            task.port.DetailedSettings.FlowControl = dlgSerialPort.FlowControl;

            task.portIP.IPAddress = dlgSerialPortIP.IPAddress;
            task.portIP.IPPort = dlgSerialPortIP.IPPort;
            task.portIP.RedirUserName = dlgRedirector.UserName;
            task.portIP.RedirPassword = dlgRedirector.Password;
            task.portIP.RedirStationName = dlgRedirector.StationName;
            // Any connection other than TCP/IP, such as Modem, sets UseRedirector and takes its
            // timeout from the redirector dialog.
            bool tcpip = cbConnection.SelectedIndex == (int)EConnections.TCPIP;
            task.portIP.Timeout = tcpip ? dlgSerialPortIP.Timeout : dlgRedirector.Timeout;
            task.portIP.UseRedirector = !tcpip;

            task.portModem.PhoneNumber = dlgModem.PhoneNumber;
            task.portModem.ConnectTimeout = dlgModem.ConnectTimeout;
            task.portModem.InitString = dlgModem.InitString;
            task.portModem.UseInitString = dlgModem.UseInitString;
            task.portModem.PortName = dlgModem.dlgSerialPort.PortName;
            task.portModem.Settings.BaudRate = dlgModem.dlgSerialPort.BaudRate;
            task.portModem.Settings.ByteSize = (byte)dlgModem.dlgSerialPort.DataBits;
            task.portModem.Settings.Parity = dlgModem.dlgSerialPort.Parity;
            task.portModem.Settings.StopBits = dlgModem.dlgSerialPort.StopBits;
            task.portModem.DetailedSettings.FlowControl = dlgModem.dlgSerialPort.FlowControl;
            // These registry values are shared with other dialogs, so edits made here show up in
            // them.
            APRegistry.PhoneNumbers = dlgModem.PhoneNumbers;
            APRegistry.InitStrings = dlgModem.InitStrings;
            APRegistry.ModemPortName = dlgModem.dlgSerialPort.PortName;

            // The Modbus settings are written back for every task, Modbus or not.
            xpertTask.mbMaster.DeviceID = dlgModbus.DeviceID;
            xpertTask.mbMaster.Protocol = dlgModbus.Protocol;
            xpertTask.mbMaster.TimeoutMS = dlgModbus.SlaveTimeout;
            xpertTask.mbMaster.RTSPreTxDelayMS = dlgModbus.RTSPreTxDelay;
            xpertTask.mbMaster.RTSPostTxDelayMS = dlgModbus.RTSPostTxDelay;
            xpertTask.mbMaster.WaitForDSR = dlgModbus.WaitDSR;
            xpertTask.mbMaster.WaitForCTS = dlgModbus.WaitCTS;
        }
    }
}
