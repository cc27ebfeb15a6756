/*
 * Extends the Modbus settings dialog with RTS delay fields and DSR/CTS checkboxes. Its constructor
 * runs after the base constructor, so its four rows sit below the base rows and push the OK and
 * Cancel buttons down. The base calls LoadControls when the dialog is shown and OnOK when OK is
 * clicked. Each override calls the base first and then handles its own controls.
 */
using System;
using System.Windows.Forms;

namespace Garvevex.Modbus
{
    /// <summary>
    /// Modbus settings for a direct serial port: those of SerialMasterVComDlg plus the RTS delays
    /// around each transmit and the DSR/CTS waits. Like it, the properties work unshown and Cancel
    /// leaves them unchanged.
    /// </summary>
    public class SerialMasterDlg : SerialMasterVComDlg
    {
        /// <summary>
        /// These backing values change only through the properties or in OnOK, never while the user
        /// edits the controls.
        /// </summary>
        private int rtsPreTxDelay;
        private int rtsPostTxDelay;
        private bool waitDSR;
        private bool waitCTS;

        private readonly NumericUpDown numPreTxDelay;
        private readonly NumericUpDown numPostTxDelay;
        private readonly CheckBox checkWaitDSR;
        private readonly CheckBox checkWaitCTS;

        public SerialMasterDlg()
        {
            // The range is 0 to 10000 ms. SetNumber clamps a stored delay into it, so 15000 shows
            // as 10000 and is saved as 10000 if the user clicks OK.
            numPreTxDelay = AddNumber("RTS pre-transmit delay (ms):", 0, 10000);
            numPostTxDelay = AddNumber("RTS post-transmit delay (ms):", 0, 10000);
            checkWaitDSR = new CheckBox();
            AddRow("Wait for DSR:", checkWaitDSR);
            checkWaitCTS = new CheckBox();
            AddRow("Wait for CTS:", checkWaitCTS);
        }

        public int RTSPreTxDelay
        {
            get { return rtsPreTxDelay; }
            set { rtsPreTxDelay = value; }
        }

        public int RTSPostTxDelay
        {
            get { return rtsPostTxDelay; }
            set { rtsPostTxDelay = value; }
        }

        public bool WaitDSR
        {
            get { return waitDSR; }
            set { waitDSR = value; }
        }

        public bool WaitCTS
        {
            get { return waitCTS; }
            set { waitCTS = value; }
        }

        protected override void LoadControls()
        {
            base.LoadControls();
            SetNumber(numPreTxDelay, rtsPreTxDelay);
            SetNumber(numPostTxDelay, rtsPostTxDelay);
            checkWaitDSR.Checked = waitDSR;
            checkWaitCTS.Checked = waitCTS;
        }

        protected override void OnOK(object sender, EventArgs e)
        {
            // The base copies device ID, framing and timeout before this class reads its own
            // controls.
            base.OnOK(sender, e);
            rtsPreTxDelay = (int)numPreTxDelay.Value;
            rtsPostTxDelay = (int)numPostTxDelay.Value;
            waitDSR = checkWaitDSR.Checked;
            waitCTS = checkWaitCTS.Checked;
        }
    }
}
