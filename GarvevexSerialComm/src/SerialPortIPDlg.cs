using System;
using System.Windows.Forms;

namespace Garvevex.SerialComm
{
    /// <summary>
    /// Edits a TCP/IP connection: address, port and timeout. Values live in fields (readable
    /// without showing); the controls are filled on show and copied back only on OK.
    /// </summary>
    public class SerialPortIPDlg : Form
    {
        private TextBox textIPAddress;
        private TextBox textIPPort;
        private TextBox textTimeout;
        private Button btnOk = new Button();
        private Button btnCancel = new Button();

        /// <summary>
        /// This address shows until a caller sets another.
        /// </summary>
        private string ipAddress = "0.0.0.0";
        private int ipPort;
        private int timeout;

        public string IPAddress { get { return ipAddress; } set { ipAddress = value; } }
        public int IPPort { get { return ipPort; } set { ipPort = value; } }
        public int Timeout { get { return timeout; } set { timeout = value; } }

        public SerialPortIPDlg()
        {
            Text = "TCP/IP";
            textIPAddress = DlgLayout.Row(this, "textIPAddress", "IP address:", new TextBox(), 12);
            textIPPort = DlgLayout.Row(this, "textIPPort", "IP port:", new TextBox(), 39);
            textTimeout = DlgLayout.Row(this, "textTimeout", "Timeout:", new TextBox(), 66);
            DlgLayout.Buttons(this, btnOk, btnCancel, 99);
            btnOk.Click += new EventHandler(OnOk);
        }

        /// <summary>
        /// Refilled on every show, so a cancelled edit is not shown again.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            if (Visible)
            {
                textIPAddress.Text = ipAddress;
                textIPPort.Text = ipPort.ToString();
                textTimeout.Text = timeout.ToString();
            }
            base.OnVisibleChanged(e);
        }

        private void OnOk(object sender, EventArgs e)
        {
            // The address is only trimmed, not checked; a port or timeout that is not a whole
            // number keeps its previous value.
            ipAddress = textIPAddress.Text.Trim();
            int value;
            if (Int32.TryParse(textIPPort.Text, out value))
                ipPort = value;
            if (Int32.TryParse(textTimeout.Text, out value))
                timeout = value;
        }
    }
}
