/*
 * Stores a redirector connection's user name, password, station name and integer timeout in
 * fields, and edits them in a four-row DlgLayout form. Each show copies the fields into the text
 * boxes. Only OnOk copies them back, so Cancel or Esc leaves the fields as they were.
 */
using System;
using System.Windows.Forms;

namespace Garvevex.SerialComm
{
    /// <summary>
    /// Edits a redirector connection: login, station name and timeout. Values live in fields
    /// (readable without showing); the controls are filled on show and copied back only on OK.
    /// </summary>
    public class RedirectorDlg : Form
    {
        private TextBox textUserName;
        private TextBox textPassword;
        private TextBox textStationName;
        private TextBox textTimeout;
        private Button btnOk = new Button();
        private Button btnCancel = new Button();

        private string userName = "";
        private string password = "";
        private string stationName = "";
        /// <summary>
        /// Starts at 0 and is shown and edited as plain digits.
        /// </summary>
        private int timeout;

        public string UserName { get { return userName; } set { userName = value; } }
        public string Password { get { return password; } set { password = value; } }
        public string StationName { get { return stationName; } set { stationName = value; } }
        public int Timeout { get { return timeout; } set { timeout = value; } }

        public RedirectorDlg()
        {
            Text = "Redirector";
            textUserName = DlgLayout.Row(this, "textUserName", "User name:", new TextBox(), 12);
            textPassword = DlgLayout.Row(this, "textPassword", "Password:", new TextBox(), 39);
            // Only the display is masked; the Password property returns the text as typed.
            textPassword.PasswordChar = '*';
            textStationName = DlgLayout.Row(this, "textStationName", "Station name:", new TextBox(), 66);
            textTimeout = DlgLayout.Row(this, "textTimeout", "Timeout:", new TextBox(), 93);
            DlgLayout.Buttons(this, btnOk, btnCancel, 126);
            btnOk.Click += new EventHandler(OnOk);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            if (Visible)
            {
                textUserName.Text = userName;
                textPassword.Text = password;
                textStationName.Text = stationName;
                textTimeout.Text = timeout.ToString();
            }
            base.OnVisibleChanged(e);
        }

        private void OnOk(object sender, EventArgs e)
        {
            // Unlike ModemDlg, the text is copied untrimmed, so leading and trailing spaces are
            // kept.
            userName = textUserName.Text;
            password = textPassword.Text;
            stationName = textStationName.Text;
            int value;
            // Non-numeric text keeps the previous timeout; any integer, including zero or a
            // negative one, is stored.
            if (Int32.TryParse(textTimeout.Text, out value))
                timeout = value;
        }
    }
}
