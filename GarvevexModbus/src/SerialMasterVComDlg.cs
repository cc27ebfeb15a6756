/*
 * A fixed-size Windows Forms dialog that edits Modbus device ID, framing and answer timeout. The
 * constructor stacks labelled rows through AddRow, which advances a shared row position and moves
 * the buttons below the last row. Subclasses call AddNumber and AddRow to append rows. Each time
 * the dialog becomes visible, LoadControls copies the fields into the controls. OnOK copies the
 * controls back into the fields. Cancel has no handler, so closing with it leaves the fields as
 * they were.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Garvevex.Modbus
{
    /// <summary>
    /// Modbus settings for a virtual port (TCP/IP, redirector, modem): device ID, framing and
    /// answer timeout. The properties hold the values whether or not the dialog is shown; the
    /// controls are filled from them each time it is shown, and read back only on OK, so Cancel
    /// leaves them unchanged.
    /// </summary>
    public class SerialMasterVComDlg : Form
    {
        /// <summary>
        /// These defaults apply until a caller sets the properties.
        /// </summary>
        private int deviceID = 1;
        private EProtocols protocol = EProtocols.RTU;
        private int slaveTimeout = 2000;

        private readonly NumericUpDown numDeviceID;
        private readonly ComboBox cbProtocol;
        private readonly NumericUpDown numSlaveTimeout;
        private readonly Button btnOK;
        private readonly Button btnCancel;
        /// <summary>
        /// This is the top of the next row. Each AddRow adds 28 to it, and the buttons sit 8 pixels
        /// below it.
        /// </summary>
        private int rowTop = 12;

        public SerialMasterVComDlg()
        {
            Text = "Modbus Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            // A stored ID outside 1 to 247 is clamped by SetNumber, so 0 shows as 1.
            numDeviceID = AddNumber("Device ID:", 1, 247);
            cbProtocol = new ComboBox();
            cbProtocol.DropDownStyle = ComboBoxStyle.DropDownList;
            // The combo index and the enum value are cast to each other in LoadControls and OnOK,
            // so item n stands for EProtocols value n.
            cbProtocol.Items.AddRange(Enum.GetNames(typeof(EProtocols)));
            AddRow("Framing:", cbProtocol);
            numSlaveTimeout = AddNumber("Answer timeout (ms):", 100, 60000);

            btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Click += OnOK;
            btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            // AddRow skipped placing the buttons while they were still null, so they are placed
            // here once they exist.
            PlaceButtons();
        }

        public int DeviceID
        {
            get { return deviceID; }
            set { deviceID = value; }
        }

        public EProtocols Protocol
        {
            get { return protocol; }
            set { protocol = value; }
        }

        public int SlaveTimeout
        {
            get { return slaveTimeout; }
            set { slaveTimeout = value; }
        }

        protected NumericUpDown AddNumber(string label, int min, int max)
        {
            var num = new NumericUpDown();
            num.Minimum = min;
            num.Maximum = max;
            AddRow(label, num);
            return num;
        }

        protected void AddRow(string label, Control control)
        {
            var text = new Label();
            text.Text = label;
            text.AutoSize = true;
            text.Location = new Point(12, rowTop + 3);
            control.Location = new Point(160, rowTop);
            control.Width = 100;
            Controls.Add(text);
            Controls.Add(control);
            // With the three base rows, rowTop goes 12, 40, 68, 96. The buttons then sit at y 104
            // and the client area is 140 high.
            rowTop += 28;
            PlaceButtons();
        }

        private void PlaceButtons()
        {
            // Rows added before the buttons are created leave btnOK null, so placement waits for
            // the constructor's own call.
            if (btnOK == null)
                return;
            btnOK.Location = new Point(104, rowTop + 8);
            btnCancel.Location = new Point(188, rowTop + 8);
            ClientSize = new Size(276, rowTop + 44);
        }

        protected static void SetNumber(NumericUpDown num, int value)
        {
            // The value is clamped to the control's range, because NumericUpDown rejects values
            // outside it. For example, a timeout of 50 shows as 100.
            num.Value = Math.Max(num.Minimum, Math.Min(num.Maximum, value));
        }

        /// <summary>
        /// Fills the controls from the properties each time the dialog is shown.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            // The controls are filled before the base raises VisibleChanged. Because LoadControls
            // is virtual, subclass rows are filled too.
            if (Visible)
                LoadControls();
            base.OnVisibleChanged(e);
        }

        protected virtual void LoadControls()
        {
            SetNumber(numDeviceID, deviceID);
            cbProtocol.SelectedIndex = (int)protocol;
            SetNumber(numSlaveTimeout, slaveTimeout);
        }

        protected virtual void OnOK(object sender, EventArgs e)
        {
            deviceID = (int)numDeviceID.Value;
            protocol = (EProtocols)cbProtocol.SelectedIndex;
            slaveTimeout = (int)numSlaveTimeout.Value;
        }
    }
}
