/*
 * Edits an SDR device task through a dialog built on DeviceTaskDlg. A constructor picks the
 * SDRTask to edit. OnFormLoad then loads its values into the controls and builds one sub-dialog
 * per connection type plus two Modbus dialogs, each seeded from the task. The change handlers keep
 * control enable states and locked serial framing consistent with the chosen protocol, connection
 * and action. OnOk writes every sub-dialog's values back into the task and a few shared values
 * into APRegistry. The inhibitChangeDetect counter, raised while values are loaded, makes the
 * change handlers return at once so they cannot touch sub-dialogs that do not exist yet.
 */
using System;
using System.Windows.Forms;
using Garvevex.Satlink;
using System.Net.Sockets;
using Garvevex.SerialComm;
using Garvevex.Modbus;
using Garvevex.SCP;
using Garvevex.SDR;

namespace AutoPoll
{
    public partial class SDRTaskDlg : DeviceTaskDlg
    {
        #region Private Methods
        #endregion
        #region Properties
        #endregion
        #region Attributes
        /// <summary>
        /// Task being edited; OnOk writes straight into it, so Cancel leaves it untouched only if
        /// OnOk is never called.
        /// </summary>
        SDRTask sdrTask;

        /// <summary>
        /// Sub-dialogs stay null until OnFormLoad creates them; every handler and OnOk dereferences
        /// them without checks.
        /// </summary>
        SerialPortDlg dlgSerialPort;
        SerialPortIPDlg dlgSerialPortIP;
        RedirectorDlg dlgRedirector;
        ModemDlg dlgModem;
        SerialMasterDlg dlgModbus;
        SerialMasterVComDlg dlgModbusVCom;

        #endregion
        #region Construction
        /// <summary>
        /// Edits a fresh SDRTask wrapped around a new ScheduleEntry; the counter stays raised while
        /// the designer sets control values so change handlers that check it return early.
        /// </summary>
        public SDRTaskDlg()
        {
            inhibitChangeDetect++;

            InitializeComponent();

            sdrTask = new SDRTask(new ScheduleEntry());

            inhibitChangeDetect--;
        }

        public SDRTaskDlg(ScheduleEntry sched)
            : base(sched)
        {
            inhibitChangeDetect++;

            InitializeComponent();

            // The cast throws InvalidCastException if the schedule's task is not an SDRTask.
            sdrTask = (SDRTask)sched.Task;

            inhibitChangeDetect--;

        }

        #endregion
        #region Event Handlers

        /// <summary>
        /// Order matters: handlers are attached and values set while the counter is raised, because
        /// OnChangeProtocol would otherwise reach UpdateConnectionDialogs while dlgSerialPort is
        /// still null; the dialogs are created only after that, and the handlers are then run by
        /// hand.
        /// </summary>
        protected override void OnFormLoad(Object sender, EventArgs e)
        {
            base.OnFormLoad(sender, e);

            // Prevent event handlers from being called during initialization
            inhibitChangeDetect++;

            // Combos are filled only at run time, so in the designer they stay empty.
            if (!DesignMode)
            {
                // Combo positions stand for enum values (casts in OnOk and index comparisons rely
                // on this), so each enum's values must run 0, 1, 2 in declaration order.
                cbProtocol.DataSource = Enum.GetNames(typeof(Garvevex.SDR.EProtocols));
                cbDownloadFormat.DataSource = Enum.GetNames(typeof(EDownloadFormats));
                cbContent.DataSource = Enum.GetNames(typeof(EDownloadContents));
            }

            cbConnection.SelectedIndexChanged += new EventHandler(OnChangeConnection);
            btnConnection.Click += new EventHandler(OnBtnConnection);

            cbProtocol.SelectedIndexChanged += new EventHandler(OnChangeProtocol);
            btnProtocol.Click += new EventHandler(OnBtnProtocol);

            // Setting Text selects the item whose name matches the enum name.
            cbProtocol.Text = sdrTask.Protocol.ToString();

            textRightDigits.Text = sdrTask.RightDigits.ToString();

            // Guarded because the combo is empty in design mode, and setting a SelectedIndex
            // beyond the item count throws ArgumentOutOfRangeException.
            if (!DesignMode)
                cbContent.SelectedIndex = (int)sdrTask.Content;

            cbDownloadFormat.Text = sdrTask.DownloadFormat.ToString();

            checkDualSensor.Checked = sdrTask.DualSensorEnabled;

            inhibitChangeDetect--;
            // Login is not offered for SDR tasks, whatever the base class set.
            checkRequiresLogin.Enabled = false;

            // Dialogs read only sdrTask and APRegistry, not the controls, so they could be built
            // in any order relative to the control setup.
            InitializeConnectionDialogs();
            InitializeProtocolDialogs();

            // Handlers were suppressed during loading, so they are run once with null arguments to
            // apply enable states and framing locks for the loaded selections.
            OnChangeConnection(null, null);
            OnChangeProtocol(null, null);
            OnChangeAction(null, null);
        }

        /// <summary>
        /// The redirector and TCP/IP dialogs both start from the same portIP.Timeout; the modem
        /// dialog takes its pick lists from APRegistry and its current values from the task.
        /// </summary>
        private void InitializeConnectionDialogs()
        {
            dlgSerialPort = new SerialPortDlg();
            dlgSerialPort.PortName = sdrTask.port.PortName;
            dlgSerialPort.BaudRate = sdrTask.port.Settings.BaudRate;
            dlgSerialPort.DataBits = sdrTask.port.Settings.ByteSize;
            dlgSerialPort.Parity = sdrTask.port.Settings.Parity;
            dlgSerialPort.StopBits = sdrTask.port.Settings.StopBits;
            dlgSerialPort.FlowControl = sdrTask.port.DetailedSettings.FlowControl;

            dlgSerialPortIP = new SerialPortIPDlg();
            dlgSerialPortIP.IPAddress = sdrTask.portIP.IPAddress;
            dlgSerialPortIP.IPPort = sdrTask.portIP.IPPort;
            dlgSerialPortIP.Timeout = sdrTask.portIP.Timeout;

            dlgRedirector = new RedirectorDlg();
            dlgRedirector.UserName = sdrTask.portIP.RedirUserName;
            dlgRedirector.Password = sdrTask.portIP.RedirPassword;
            dlgRedirector.StationName = sdrTask.portIP.RedirStationName;
            dlgRedirector.Timeout = sdrTask.portIP.Timeout;

            dlgModem = new ModemDlg();
            dlgModem.PhoneNumbers = APRegistry.PhoneNumbers;
            dlgModem.PhoneNumber = sdrTask.portModem.PhoneNumber;
            dlgModem.ConnectTimeout = sdrTask.portModem.ConnectTimeout;
            dlgModem.InitStrings = APRegistry.InitStrings;
            dlgModem.InitString = sdrTask.portModem.InitString;
            dlgModem.UseInitString = sdrTask.portModem.UseInitString;
            dlgModem.dlgSerialPort.PortName = sdrTask.portModem.PortName;
            dlgModem.dlgSerialPort.BaudRate = sdrTask.portModem.Settings.BaudRate;
            dlgModem.dlgSerialPort.DataBits = sdrTask.portModem.Settings.ByteSize;
            dlgModem.dlgSerialPort.Parity = sdrTask.portModem.Settings.Parity;
            dlgModem.dlgSerialPort.StopBits = sdrTask.portModem.Settings.StopBits;
            dlgModem.dlgSerialPort.FlowControl = sdrTask.portModem.DetailedSettings.FlowControl;
        }

        /// <summary>
        /// Both Modbus dialogs get the shared ID, protocol and timeout; RTS delays and DSR/CTS
        /// waits exist only on the direct-port dialog.
        /// </summary>
        private void InitializeProtocolDialogs()
        {
            dlgModbus = new SerialMasterDlg();
            dlgModbusVCom = new SerialMasterVComDlg();
            dlgModbus.DeviceID =  dlgModbusVCom.DeviceID = sdrTask.mbMaster.DeviceID;
            dlgModbus.Protocol = dlgModbusVCom.Protocol = sdrTask.mbMaster.Protocol;
            dlgModbus.SlaveTimeout = dlgModbusVCom.SlaveTimeout = sdrTask.mbMaster.TimeoutMS;
            XferModbusSettings(dlgModbus);

            dlgModbus.RTSPreTxDelay  = sdrTask.mbMaster.RTSPreTxDelayMS;
            dlgModbus.RTSPostTxDelay = sdrTask.mbMaster.RTSPostTxDelayMS;
            dlgModbus.WaitDSR = sdrTask.mbMaster.WaitForDSR;
            dlgModbus.WaitCTS = sdrTask.mbMaster.WaitForCTS;
        }

        /// <summary>
        /// On a connection change the two Modbus dialogs are synced, so whichever one OnBtnProtocol
        /// shows next holds the current values; dlgModbus is the source when Modbus is selected,
        /// dlgModbusVCom otherwise.
        /// </summary>
        protected override void OnChangeConnection(Object sender, EventArgs e)
        {
            if (inhibitChangeDetect > 0)
                return;

            base.OnChangeConnection(sender, e);

            // transfer Modbus settings if necessary
            if (cbProtocol.SelectedIndex == (int)Garvevex.SDR.EProtocols.Modbus)
                XferModbusSettings(dlgModbus);
            else
                XferModbusSettings(dlgModbusVCom);

            UpdateProtocolDialogs();
        }

        /// <summary>
        /// Copies ID, protocol and slave timeout from the given dialog into the other one, compared
        /// by reference; any other form copies nothing.
        /// </summary>
        protected void XferModbusSettings(Form dlgTruth)
        {
            if (dlgTruth == dlgModbusVCom)
            {
                dlgModbus.DeviceID = dlgModbusVCom.DeviceID;
                dlgModbus.Protocol = dlgModbusVCom.Protocol;
                dlgModbus.SlaveTimeout = dlgModbusVCom.SlaveTimeout;
            }
            else if (dlgTruth == dlgModbus)
            {
                dlgModbusVCom.DeviceID = dlgModbus.DeviceID;
                dlgModbusVCom.Protocol = dlgModbus.Protocol;
                dlgModbusVCom.SlaveTimeout = dlgModbus.SlaveTimeout;
            }
        }

        /// <summary>
        /// Opens the dialog for the selected connection; only the Redirector and TCP/IP results go
        /// to APRegistry at once, and both write the same Timeout entry. Direct and modem results
        /// are read only in OnOk, and any other index opens nothing.
        /// </summary>
        protected void OnBtnConnection(Object sender, EventArgs e)
        {

            switch (cbConnection.SelectedIndex)
            {
                case (int)EConnections.Direct:
                    dlgSerialPort.ShowDialog();
                    break;
                case (int)EConnections.Modem:
                    dlgModem.ShowDialog();
                    break;
                case (int)EConnections.Redirector:
                    if (dlgRedirector.ShowDialog() == DialogResult.OK)
                    {
                        APRegistry.RedirectorUserName = dlgRedirector.UserName;
                        APRegistry.RedirectorPassword = dlgRedirector.Password;
                        APRegistry.Timeout            = dlgRedirector.Timeout;
                    }
                    break;
                case (int)EConnections.TCPIP:
                    if (dlgSerialPortIP.ShowDialog() == DialogResult.OK)
                    {
                        APRegistry.IPAddress = dlgSerialPortIP.IPAddress;
                        APRegistry.IPPort    = dlgSerialPortIP.IPPort;
                        APRegistry.Timeout   = dlgSerialPortIP.Timeout;
                  }
                    break;
            }

            UpdateProtocolDialogs();
        }

        /// <summary>
        /// The Modbus settings button is enabled only for Modbus; format, right digits and dual
        /// sensor are toggled here only for DownloadLog, otherwise they keep what OnChangeAction
        /// set. Content is left alone.
        /// </summary>
        private void OnChangeProtocol(Object sender, EventArgs e)
        {
            if (inhibitChangeDetect > 0)
                return;

            bool enable = cbProtocol.SelectedIndex == (int)Garvevex.SDR.EProtocols.Modbus;

            // Update controls
            btnProtocol.Enabled = enable;

            if (cbAction.SelectedIndex == (int)EDeviceActions.DownloadLog)
            {
                cbDownloadFormat.Enabled = !enable;
                textRightDigits.Enabled = !enable;
                checkDualSensor.Enabled = !enable;
            }

            UpdateConnectionDialogs();
        }


        /// <summary>
        /// Protocols other than SCP and Modbus leave the dialogs exactly as they are.
        /// </summary>
        protected void UpdateConnectionDialogs()
        {
            // With the SCP protocol, the port settings are forced to the SDRDirectSettings and
            // SDRModemSettings defaults and locked. Values the user typed earlier in those fields
            // are overwritten. Modem flow control stays editable.
            if (cbProtocol.SelectedIndex == (int)Garvevex.SDR.EProtocols.SCP)
            {

                // Created only to read their default framing values.
                SDRDirectSettings direct = new SDRDirectSettings();
                SDRModemSettings modem = new SDRModemSettings();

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

                dlgSerialPort.FlowControl = FlowControl.None;
                dlgSerialPort.cbFlowControl.Enabled = false;
                dlgModem.dlgSerialPort.cbFlowControl.Enabled = true;

            }
            else if (cbProtocol.SelectedIndex == (int)Garvevex.SDR.EProtocols.Modbus)
            {
                // Baud rate and parity are unlocked but keep their current values, which may still
                // be the SCP defaults if SCP was chosen before.
                dlgSerialPort.textBaudRate.Enabled = true;
                dlgModem.dlgSerialPort.textBaudRate.Enabled = true;

                // Data bits and stop bits follow the Modbus framing chosen in dlgModbus: RTU gives
                // 8 and One, ASCII gives 7 and Two. The modem port copies whatever the direct port
                // got.
                dlgSerialPort.DataBits = dlgModbus.Protocol == Garvevex.Modbus.EProtocols.RTU ? 8 : 7;
                dlgSerialPort.cbDataBits.Enabled = false;
                dlgModem.dlgSerialPort.DataBits = dlgSerialPort.DataBits;
                dlgModem.dlgSerialPort.cbDataBits.Enabled = false;

                dlgSerialPort.cbParity.Enabled = true;
                dlgModem.dlgSerialPort.cbParity.Enabled = true;

                dlgSerialPort.StopBits = dlgModbus.Protocol == Garvevex.Modbus.EProtocols.RTU ? StopBits.One : StopBits.Two;
                dlgSerialPort.cbStopBits.Enabled = false;
                dlgModem.dlgSerialPort.StopBits = dlgSerialPort.StopBits;
                dlgModem.dlgSerialPort.cbStopBits.Enabled = false;

                dlgSerialPort.FlowControl = FlowControl.None;
                dlgSerialPort.cbFlowControl.Enabled = false;
                dlgModem.dlgSerialPort.FlowControl = FlowControl.None;
                dlgModem.dlgSerialPort.cbFlowControl.Enabled = false;
            }
        }

        protected void UpdateProtocolDialogs()
        {
        }

        /// <summary>
        /// Direct connections get the full Modbus dialog with RTS and handshake timing; other
        /// connections get the virtual-port dialog. After OK the edited dialog is copied into the
        /// other, and since UpdateConnectionDialogs reads dlgModbus.Protocol, a RTU/ASCII change
        /// made in the virtual-port dialog reaches the framing only through that copy.
        /// </summary>
        protected void OnBtnProtocol(Object sender, EventArgs e)
        {
            if (cbProtocol.SelectedIndex == (int)Garvevex.SDR.EProtocols.Modbus)
            {
                if (cbConnection.SelectedIndex == (int)EConnections.Direct)
                {
                    if (dlgModbus.ShowDialog() == DialogResult.OK)
                        XferModbusSettings(dlgModbus);
                }
                else
                {
                    if (dlgModbusVCom.ShowDialog() == DialogResult.OK)
                        XferModbusSettings(dlgModbusVCom);
                }
            }
            // Runs even on Cancel or for non-Modbus protocols, reapplying the framing locks.
            UpdateConnectionDialogs();

        }

        protected override void OnChangeAction(Object sender, EventArgs e)
        {
            if (inhibitChangeDetect > 0)
                return;

            base.OnChangeAction(sender, e);

            // Format, right digits and dual sensor apply only to an SCP download.
            // Content applies to any download.
            bool isDownload = cbAction.SelectedIndex == (int)EDeviceActions.DownloadLog;
            // True only when SCP is selected, not merely when Modbus is not, so any other protocol
            // also disables these controls.
            bool notModbus = cbProtocol.SelectedIndex == (int)Garvevex.SDR.EProtocols.SCP;

            // Update controls
            cbDownloadFormat.Enabled = isDownload && notModbus;
            textRightDigits.Enabled = isDownload && notModbus;
            cbContent.Enabled = isDownload;
            checkDualSensor.Enabled = isDownload && notModbus;
            // The remote file box is disabled after every action change, overriding whatever the
            // base handler set.
            textRemoteFile.Enabled = false;
        }

        #endregion

        #region Validation
        /// <summary>
        /// base.OnOk runs first, then every dialog value is copied in, including settings for
        /// connections that are not selected, so those persist in the task too.
        /// </summary>
        protected override void OnOk(Object sender, EventArgs e)
        {
            base.OnOk(sender, e);

            // TryParse sets iRD to 0 on failure, so the old value is restored: text "abc" with
            // RightDigits 2 keeps 2. Any integer parses, including a negative one.
            Int32 iRD = sdrTask.RightDigits;

            if (!Int32.TryParse(textRightDigits.Text, out iRD))
                iRD = sdrTask.RightDigits;

            sdrTask.RightDigits = iRD;
            // A combo with no selection has index -1, which would be stored as -1 cast to the
            // enum.
            sdrTask.Content = (EDownloadContents)cbContent.SelectedIndex;
            sdrTask.DownloadFormat = (EDownloadFormats)cbDownloadFormat.SelectedIndex;
            sdrTask.DualSensorEnabled = checkDualSensor.Checked;
            sdrTask.Protocol = (Garvevex.SDR.EProtocols)cbProtocol.SelectedIndex;
            sdrTask.port.PortName = dlgSerialPort.PortName;
            sdrTask.port.Settings.BaudRate = dlgSerialPort.BaudRate;
            // DataBits is cast to byte to fit the port's ByteSize field.
            sdrTask.port.Settings.ByteSize = (byte)dlgSerialPort.DataBits;
            sdrTask.port.Settings.Parity = dlgSerialPort.Parity;
            sdrTask.port.Settings.StopBits = dlgSerialPort.StopBits;
            sdrTask.port.DetailedSettings.FlowControl = dlgSerialPort.FlowControl;

            sdrTask.portIP.IPAddress = dlgSerialPortIP.IPAddress;
            sdrTask.portIP.IPPort = dlgSerialPortIP.IPPort;
            sdrTask.portIP.RedirUserName = dlgRedirector.UserName;
            sdrTask.portIP.RedirPassword = dlgRedirector.Password;
            sdrTask.portIP.RedirStationName = dlgRedirector.StationName;

            // Any connection other than TCPIP, including serial and modem, sets UseRedirector
            // to true and takes the redirector's timeout.
            if (cbConnection.SelectedIndex == (int)EConnections.TCPIP)
            {
                sdrTask.portIP.Timeout = dlgSerialPortIP.Timeout;
                sdrTask.portIP.UseRedirector = false;
            }
            else
            {
                sdrTask.portIP.Timeout = dlgRedirector.Timeout;
                sdrTask.portIP.UseRedirector = true;
            }


            sdrTask.portModem.PhoneNumber = dlgModem.PhoneNumber;
            // The phone number and init string lists, and the modem port name, go to APRegistry,
            // where every task's modem dialog reads them.
            APRegistry.PhoneNumbers = dlgModem.PhoneNumbers;
            sdrTask.portModem.ConnectTimeout = dlgModem.ConnectTimeout;
            sdrTask.portModem.InitString = dlgModem.InitString;
            APRegistry.InitStrings = dlgModem.InitStrings;
            sdrTask.portModem.UseInitString = dlgModem.UseInitString;
            sdrTask.portModem.PortName = dlgModem.dlgSerialPort.PortName;
            APRegistry.ModemPortName = dlgModem.dlgSerialPort.PortName;
            sdrTask.portModem.Settings.BaudRate = dlgModem.dlgSerialPort.BaudRate;
            sdrTask.portModem.Settings.ByteSize = (byte)dlgModem.dlgSerialPort.DataBits;
            sdrTask.portModem.Settings.Parity = dlgModem.dlgSerialPort.Parity;
            sdrTask.portModem.Settings.StopBits = dlgModem.dlgSerialPort.StopBits;
            sdrTask.portModem.DetailedSettings.FlowControl = dlgModem.dlgSerialPort.FlowControl;

            // For Modbus over a non-Direct connection the timings are zeroed; for a Direct
            // connection or any non-Modbus protocol they come from dlgModbus.
            if (cbProtocol.SelectedIndex == (int)Garvevex.SDR.EProtocols.Modbus
                && cbConnection.SelectedIndex != (int)EConnections.Direct)
            {
                // no timings for virtual ports
                sdrTask.mbMaster.RTSPreTxDelayMS  = 0;
                sdrTask.mbMaster.RTSPostTxDelayMS = 0;
                sdrTask.mbMaster.WaitForDSR = false;
                sdrTask.mbMaster.WaitForCTS = false;
            }
            else
            {
                sdrTask.mbMaster.RTSPreTxDelayMS  = dlgModbus.RTSPreTxDelay;
                sdrTask.mbMaster.RTSPostTxDelayMS = dlgModbus.RTSPostTxDelay;
                sdrTask.mbMaster.WaitForDSR = dlgModbus.WaitDSR;
                sdrTask.mbMaster.WaitForCTS = dlgModbus.WaitCTS;
            }
            // Always read from dlgModbus; edits made in the virtual-port dialog arrive here only
            // because XferModbusSettings copied them after OK.
            sdrTask.mbMaster.DeviceID    = dlgModbus.DeviceID;
            sdrTask.mbMaster.Protocol    = dlgModbus.Protocol;
            sdrTask.mbMaster.TimeoutMS   = dlgModbus.SlaveTimeout;
        }


        #endregion
    }
}
