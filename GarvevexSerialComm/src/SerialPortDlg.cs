/*
 * Keeps a port name, baud rate, data bits, parity, stop bits and flow control in fields, and edits
 * them in a form laid out by DlgLayout. Each show loads the controls from the fields. OK copies
 * the values back, parsing the baud text and the selected list items, and skips any list with no
 * selection and any baud text that is not a positive number. DlgLayout serves all three connection
 * dialogs: Row adds a labelled control at a given y, List makes a combo box a fixed list, and
 * Buttons adds OK and Cancel and sizes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Garvevex.SerialComm
{
    /// <summary>
    /// Edits the settings of a serial port. The values live in fields, so they can be set and read
    /// without showing the dialog; the controls are filled from them each time the dialog is shown
    /// and copied back only on OK, so Cancel changes nothing. Owners may disable the setting
    /// controls to lock a value; showing the dialog never re-enables them.
    /// </summary>
    public class SerialPortDlg : Form
    {
        public ComboBox cbPortName;
        public TextBox textBaudRate;
        public ComboBox cbDataBits;
        public ComboBox cbParity;
        public ComboBox cbStopBits;
        public ComboBox cbFlowControl;
        private Button btnOk = new Button();
        private Button btnCancel = new Button();

        private string portName = "COM1";
        private BaudRates baudRate = BaudRates.CBR_9600;
        private int dataBits = 8;
        private Parity parity = Parity.None;
        private StopBits stopBits = StopBits.One;
        private FlowControl flowControl = FlowControl.None;

        public string PortName { get { return portName; } set { portName = value; } }
        public BaudRates BaudRate { get { return baudRate; } set { baudRate = value; } }
        public int DataBits { get { return dataBits; } set { dataBits = value; } }
        public Parity Parity { get { return parity; } set { parity = value; } }
        public StopBits StopBits { get { return stopBits; } set { stopBits = value; } }
        public FlowControl FlowControl { get { return flowControl; } set { flowControl = value; } }

        public SerialPortDlg()
        {
            Text = "Serial Port";
            cbPortName = DlgLayout.Row(this, "cbPortName", "Port:", new ComboBox(), 12);
            // cbPortName is not made a DropDownList, so even when GetPortNames throws and the list
            // stays empty, a name can still be typed.
            try
            {
                cbPortName.Items.AddRange(System.IO.Ports.SerialPort.GetPortNames());
            }
            catch (Exception)
            {
                // no port list on this machine: the name is typed
            }
            // Baud rate is free text rather than a list, so rates outside BaudRates can be
            // entered; OnOk rejects only non-numbers and values of zero or less.
            textBaudRate = DlgLayout.Row(this, "textBaudRate", "Baud rate:", new TextBox(), 39);
            // List makes these combo boxes DropDownList, so their Text is one of the given items
            // or empty, and OnOk's Parse calls depend on that.
            cbDataBits = DlgLayout.List(DlgLayout.Row(this, "cbDataBits", "Data bits:", new ComboBox(), 66),
                new string[] { "5", "6", "7", "8" });
            cbParity = DlgLayout.List(DlgLayout.Row(this, "cbParity", "Parity:", new ComboBox(), 93),
                Enum.GetNames(typeof(Parity)));
            cbStopBits = DlgLayout.List(DlgLayout.Row(this, "cbStopBits", "Stop bits:", new ComboBox(), 120),
                Enum.GetNames(typeof(StopBits)));
            cbFlowControl = DlgLayout.List(DlgLayout.Row(this, "cbFlowControl", "Flow control:", new ComboBox(), 147),
                Enum.GetNames(typeof(FlowControl)));
            DlgLayout.Buttons(this, btnOk, btnCancel, 180);
            btnOk.Click += new EventHandler(OnOk);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            if (Visible)
            {
                cbPortName.Text = portName;
                textBaudRate.Text = ((int)baudRate).ToString();
                // Lists are matched by text: dataBits 8 selects "8", and Parity.Even selects
                // "Even", because the enum lists were filled from Enum.GetNames.
                cbDataBits.SelectedItem = dataBits.ToString();
                cbParity.SelectedItem = parity.ToString();
                cbStopBits.SelectedItem = stopBits.ToString();
                cbFlowControl.SelectedItem = flowControl.ToString();
            }
            base.OnVisibleChanged(e);
        }

        private void OnOk(object sender, EventArgs e)
        {
            portName = cbPortName.Text;
            int value;
            // Any positive number is cast: "250000" becomes (BaudRates)250000, an unnamed value
            // that SerialPort.Open still casts back to 250000, while "abc" or "0" keeps the old
            // rate.
            if (Int32.TryParse(textBaudRate.Text, out value) && value > 0)
                baudRate = (BaudRates)value;
            // The SelectedIndex checks mean a list with nothing selected keeps its field's
            // previous value.
            if (cbDataBits.SelectedIndex >= 0)
                dataBits = Int32.Parse(cbDataBits.Text);
            if (cbParity.SelectedIndex >= 0)
                parity = (Parity)Enum.Parse(typeof(Parity), cbParity.Text);
            if (cbStopBits.SelectedIndex >= 0)
                stopBits = (StopBits)Enum.Parse(typeof(StopBits), cbStopBits.Text);
            if (cbFlowControl.SelectedIndex >= 0)
                flowControl = (FlowControl)Enum.Parse(typeof(FlowControl), cbFlowControl.Text);
        }
    }

    /// <summary>
    /// Lays out the connection dialogs: one labelled control per row, OK and Cancel below.
    /// </summary>
    internal static class DlgLayout
    {
        /// <summary>
        /// The label goes at x 12 and 3 pixels below y, and the control at x 100 with width 150;
        /// callers step y by 27 per row and leave 33 before the buttons.
        /// </summary>
        internal static T Row<T>(Form form, string name, string label, T control, int y) where T : Control
        {
            control.Name = name;
            Label lbl = new Label();
            lbl.Text = label;
            lbl.AutoSize = true;
            lbl.Location = new Point(12, y + 3);
            control.Location = new Point(100, y);
            control.Width = 150;
            form.Controls.Add(lbl);
            form.Controls.Add(control);
            return control;
        }

        internal static ComboBox List(ComboBox cb, string[] items)
        {
            cb.DropDownStyle = ComboBoxStyle.DropDownList;
            cb.Items.AddRange(items);
            return cb;
        }

        /// <summary>
        /// OK and Cancel carry DialogResult values and become the form's Accept and Cancel buttons,
        /// so Enter or Esc closes a modal dialog with that result. The client area is 262 wide and
        /// y + 35 tall, e.g. 215 for buttons at 180.
        /// </summary>
        internal static void Buttons(Form form, Button ok, Button cancel, int y)
        {
            ok.Text = "OK";
            ok.Name = "btnOk";
            ok.DialogResult = DialogResult.OK;
            ok.Location = new Point(94, y);
            cancel.Text = "Cancel";
            cancel.Name = "btnCancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Location = new Point(175, y);
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.CenterParent;
            form.ClientSize = new Size(262, y + 35);
        }
    }
}
