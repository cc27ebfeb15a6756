/*
 * Stores a modem connection's phone number, init string, use-init-string flag and connect timeout
 * in fields, and offers earlier phone numbers and init strings as histories in the combo boxes.
 * Showing the dialog fills the controls and records the nested SerialPortDlg's six settings. OK
 * copies the trimmed entries back and puts new ones at the front of their histories. Hiding
 * without OK puts the recorded serial-port settings back.
 */
using System;
using System.Windows.Forms;

namespace Garvevex.SerialComm
{
    /// <summary>
    /// Edits a modem connection: phone number and init string, each picked from or added to a
    /// shared history, connect timeout (s), and the modem's serial port through dlgSerialPort.
    /// Values live in fields (readable without showing); the controls are filled on show and
    /// copied back only on OK. Cancel also undoes changes made meanwhile in dlgSerialPort.
    /// </summary>
    public class ModemDlg : Form
    {
        /// <summary>
        /// Public and kept across shows; its fields change as soon as its own OK is pressed, which
        /// is why this dialog records and restores them.
        /// </summary>
        public SerialPortDlg dlgSerialPort = new SerialPortDlg();

        private ComboBox cbPhoneNumber;
        private TextBox textConnectTimeout;
        private ComboBox cbInitString;
        private CheckBox checkUseInitString;
        private Button btnSerialPort = new Button();
        private Button btnOk = new Button();
        private Button btnCancel = new Button();

        private string[] phoneNumbers = new string[0];
        private string phoneNumber = "";
        private int connectTimeout = 60;
        private string[] initStrings = new string[0];
        private string initString = "";
        private bool useInitString;
        /// <summary>
        /// The six serial-port values recorded at show time, in the order PortName, BaudRate,
        /// DataBits, Parity, StopBits, FlowControl; the restoring casts depend on that order.
        /// </summary>
        private object[] portSnapshot;

        public string[] PhoneNumbers
        {
            get { return phoneNumbers; }
            // Null becomes an empty array, so Items.AddRange and AddToHistory never receive null.
            set { phoneNumbers = value == null ? new string[0] : value; }
        }
        public string PhoneNumber { get { return phoneNumber; } set { phoneNumber = value; } }
        public int ConnectTimeout { get { return connectTimeout; } set { connectTimeout = value; } }
        public string[] InitStrings
        {
            get { return initStrings; }
            set { initStrings = value == null ? new string[0] : value; }
        }
        public string InitString { get { return initString; } set { initString = value; } }
        public bool UseInitString { get { return useInitString; } set { useInitString = value; } }

        public ModemDlg()
        {
            Text = "Modem";
            cbPhoneNumber = DlgLayout.Row(this, "cbPhoneNumber", "Phone number:", new ComboBox(), 12);
            textConnectTimeout = DlgLayout.Row(this, "textConnectTimeout", "Timeout (s):", new TextBox(), 39);
            cbInitString = DlgLayout.Row(this, "cbInitString", "Init string:", new ComboBox(), 66);
            checkUseInitString = DlgLayout.Row(this, "checkUseInitString", "", new CheckBox(), 93);
            checkUseInitString.Text = "Use init string";
            // The button created in the field initializer goes through Row, which names and places
            // it.
            btnSerialPort = DlgLayout.Row(this, "btnSerialPort", "", btnSerialPort, 120);
            btnSerialPort.Text = "Serial port...";
            btnSerialPort.Click += new EventHandler(OnBtnSerialPort);
            DlgLayout.Buttons(this, btnOk, btnCancel, 153);
            btnOk.Click += new EventHandler(OnOk);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            if (Visible)
            {
                cbPhoneNumber.Items.Clear();
                cbPhoneNumber.Items.AddRange(phoneNumbers);
                cbPhoneNumber.Text = phoneNumber;
                textConnectTimeout.Text = connectTimeout.ToString();
                cbInitString.Items.Clear();
                cbInitString.Items.AddRange(initStrings);
                cbInitString.Text = initString;
                checkUseInitString.Checked = useInitString;
                portSnapshot = new object[] { dlgSerialPort.PortName, dlgSerialPort.BaudRate,
                    dlgSerialPort.DataBits, dlgSerialPort.Parity, dlgSerialPort.StopBits,
                    dlgSerialPort.FlowControl };
            }
            else if (DialogResult != DialogResult.OK && portSnapshot != null)
            {
                // Reached when the dialog hides with any result other than OK, e.g. Cancel or Esc,
                // so serial-port edits confirmed in the nested dialog are undone.
                dlgSerialPort.PortName = (string)portSnapshot[0];
                dlgSerialPort.BaudRate = (BaudRates)portSnapshot[1];
                dlgSerialPort.DataBits = (int)portSnapshot[2];
                dlgSerialPort.Parity = (Parity)portSnapshot[3];
                dlgSerialPort.StopBits = (StopBits)portSnapshot[4];
                dlgSerialPort.FlowControl = (FlowControl)portSnapshot[5];
            }
            base.OnVisibleChanged(e);
        }

        private void OnBtnSerialPort(object sender, EventArgs e)
        {
            dlgSerialPort.ShowDialog(this);
        }

        private void OnOk(object sender, EventArgs e)
        {
            // Text is trimmed first, so " 555 " and "555" count as one history entry.
            phoneNumber = cbPhoneNumber.Text.Trim();
            phoneNumbers = AddToHistory(phoneNumbers, phoneNumber);
            int value;
            // Non-numeric text keeps the previous timeout; no range is checked, so 0 or a negative
            // number is stored as typed.
            if (Int32.TryParse(textConnectTimeout.Text, out value))
                connectTimeout = value;
            initString = cbInitString.Text.Trim();
            initStrings = AddToHistory(initStrings, initString);
            useInitString = checkUseInitString.Checked;
        }

        /// <summary>
        /// Puts a new, non-empty entry first in a history list.
        /// </summary>
        private static string[] AddToHistory(string[] history, string entry)
        {
            // An empty entry, or one already present, returns the same array without reordering
            // it; otherwise a new array is built, e.g. {"555-1"} plus "555-2" gives {"555-2",
            // "555-1"}.
            if (entry.Length == 0 || Array.IndexOf(history, entry) >= 0)
                return history;
            string[] result = new string[history.Length + 1];
            result[0] = entry;
            history.CopyTo(result, 1);
            return result;
        }
    }
}
