/*
 * Edits the capture file paths, server password and command lists for one connection. The caller
 * fills the public fields before showing the dialog. OnFormLoad copies them into the controls, and
 * OnOk copies the controls back only when something differs. So an OK result means the values
 * changed, and Cancel means they did not. The four browse buttons share one handler, and so do the
 * four path boxes. Each handler works out which file row it serves by comparing sender against the
 * controls.
 */
using System;
using System.Windows.Forms;


namespace AutoPoll
{
    /// <summary>
    /// Capture settings dialog implementation
    /// </summary>
    public partial class ST0CaptureSettingsDlg : Form
    {
        protected int inhibitChangeDetect;

        /// <summary>
        /// The caller sets these before ShowDialog, and OnFormLoad shows them; after an OK result
        /// they hold the edited values.
        /// </summary>
        public string SelfTimedCaptureFile;
        public string AlarmCaptureFile;
        public string ForcedCaptureFile;
        public string CommandResponseCaptureFile;

        /// <summary>
        /// These are still loaded and written back, even though the constructor hides their
        /// controls.
        /// </summary>
        public bool KeepAlive;
        public int KeepAliveSecs;
        public string ServerPassword;
        public string CommandsToSendEveryTime;
        public string CommandsToSendOnce;
        
        #region Private / Protected Interface

        //--------------------------------------------------------------------------
        //
        /// <summary>
        /// Constructor.
        /// </summary>
        public ST0CaptureSettingsDlg()
        {
            InitializeComponent();
            // Hiding happens after InitializeComponent because the controls do not exist before it
            // runs.
            inhibitChangeDetect = 1;
            // the keep-alive time is no longer supported. Hide the user UI for this feature.
            lblSeconds.Visible = false;
            textKeepAliveSecs.Visible = false;
            checkKeepAlive.Visible = false;
        }

        //--------------------------------------------------------------------------
        //
        /// <summary>
        /// Initialize dialog
        /// </summary>
        private void OnFormLoad(object sender, EventArgs e)
        {
            textSelfTimedFile.Text = SelfTimedCaptureFile;
            textAlarmFile.Text = AlarmCaptureFile;
            textForcedFile.Text = ForcedCaptureFile;
            textCommandResponseFile.Text = CommandResponseCaptureFile;
            checkKeepAlive.Checked = KeepAlive;
            textKeepAliveSecs.Text = KeepAliveSecs.ToString();
            textServerPassword.Text = ServerPassword;
            textCommandsToSendEveryTime.Text = CommandsToSendEveryTime;
            textCommandsToSendOnce.Text = CommandsToSendOnce;
        }
 
        //--------------------------------------------------------------------------
        //
        /// <summary>
        /// Double click a file name to open with default handler
        /// </summary>
        private void OnDoubleClickFile(object sender, EventArgs e)
        {
            // A sender that matches no path box leaves this empty, so nothing is launched.
            string path = "";
            if (sender == textSelfTimedFile)
            {
                path = textSelfTimedFile.Text;
            }
            else if (sender == textAlarmFile)
            {
                path = textAlarmFile.Text;
            }
            else if (sender == textForcedFile)
            {
                path = textForcedFile.Text;
            }
            else if (sender == textCommandResponseFile)
            {
                path = textCommandResponseFile.Text;
            }
            // The path is handed to the shell, so its default program for that file type opens it.
            // A missing file or a failure to start is swallowed, and the dialog stays open.
            if (path.Length > 0) try
            {
                // Disposing the Process object releases only its handle; the launched program
                // keeps running.
                using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                {
                    p.StartInfo.FileName = path;
                    p.Start();
                }
            }
            catch (Exception)
            {
            }
        }
        
        //--------------------------------------------------------------------------
        //
        /// <summary>
        /// Process OK button
        /// </summary>
        private void OnOk(object sender, EventArgs e)
        {
            // The keep-alive box is hidden, so it still holds KeepAliveSecs.ToString() from
            // OnFormLoad. Parsing it gives back the same number, so it never counts as a change on
            // its own.
            if (   SelfTimedCaptureFile != textSelfTimedFile.Text
                || AlarmCaptureFile != textAlarmFile.Text
                || ForcedCaptureFile != textForcedFile.Text
                || CommandResponseCaptureFile != textCommandResponseFile.Text
                || KeepAlive != checkKeepAlive.Checked
                || KeepAliveSecs != Int32.Parse(textKeepAliveSecs.Text)
                || ServerPassword != textServerPassword.Text
                || CommandsToSendEveryTime != textCommandsToSendEveryTime.Text
                || CommandsToSendOnce != textCommandsToSendOnce.Text
                )
            {
                SelfTimedCaptureFile = textSelfTimedFile.Text;
                AlarmCaptureFile = textAlarmFile.Text;
                ForcedCaptureFile = textForcedFile.Text;
                CommandResponseCaptureFile = textCommandResponseFile.Text;
                KeepAlive = checkKeepAlive.Checked;
                KeepAliveSecs = Int32.Parse(textKeepAliveSecs.Text);
                ServerPassword = textServerPassword.Text;
                CommandsToSendEveryTime = textCommandsToSendEveryTime.Text;
                CommandsToSendOnce = textCommandsToSendOnce.Text;
                // The button's own DialogResult is OK, but this handler runs after the button
                // applies it. The value set here is what ShowDialog returns.
                DialogResult = DialogResult.OK;
            }
            else
            {
                // Pressing OK without any edits therefore reports Cancel, so the caller skips
                // saving.
                DialogResult = DialogResult.Cancel;
            }
        }
 
        //--------------------------------------------------------------------------
        //
        /// <summary>
        /// Shared handler for the 'change' buttons; acts on the one that was pressed
        /// </summary>
        private void OnBrowseCaptureFile(object sender, EventArgs e)
        {
            if (sender == btnChangeSelfTimedFile)
            {
                sfDlg.FileName = textSelfTimedFile.Text;
            }
            else if (sender == btnChangeAlarmFile)
            {
                sfDlg.FileName = textAlarmFile.Text;
            }
            else if (sender == btnChangeForcedFile)
            {
                sfDlg.FileName = textForcedFile.Text;
            }
            else if (sender == btnChangeCommandFile)
            {
                sfDlg.FileName = textCommandResponseFile.Text;
            }
            // The dialog opens in the folder of the current path, for example C:\logs for
            // C:\logs\alarm.txt; an empty path leaves the choice to the dialog.
            sfDlg.InitialDirectory = sfDlg.FileName.Length > 0 ? System.IO.Path.GetDirectoryName(sfDlg.FileName) : "";
            // Turning this off lets the user name a capture file that does not exist yet.
            sfDlg.CheckFileExists = false;
            sfDlg.Filter = "All files (*.*)|*.*";
            sfDlg.FilterIndex = 1;
            if (sfDlg.ShowDialog(this) == DialogResult.OK)
            {
                // The branches repeat the sender test from above, so the chosen name lands in the
                // same row the dialog was seeded from.
                if (sender == btnChangeSelfTimedFile)
                {
                    textSelfTimedFile.Text = sfDlg.FileName;
                }
                else if (sender == btnChangeAlarmFile)
                {
                    textAlarmFile.Text = sfDlg.FileName;
                }
                else if (sender == btnChangeForcedFile)
                {
                    textForcedFile.Text = sfDlg.FileName;
                }
                else if (sender == btnChangeCommandFile)
                {
                    textCommandResponseFile.Text = sfDlg.FileName;
                }
                // Records the folder of the chosen file in APRegistry.DefaultLocalFileDir.
                APRegistry.DefaultLocalFileDir = System.IO.Path.GetDirectoryName(sfDlg.FileName);
                // The tooltip goes on the pressed button, not on the text box, so hovering "..."
                // shows the full chosen path.
                tt.SetToolTip(sender as Control, sfDlg.FileName);
            }
        }

        #endregion
    }
}
