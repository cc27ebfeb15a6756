namespace AutoPoll
{
    partial class SDRTaskDlg
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.checkDualSensor = new System.Windows.Forms.CheckBox();
            this.lblRightDigits = new System.Windows.Forms.Label();
            this.textRightDigits = new System.Windows.Forms.TextBox();
            this.lblDownloadFormat = new System.Windows.Forms.Label();
            this.cbDownloadFormat = new System.Windows.Forms.ComboBox();
            this.labelContent = new System.Windows.Forms.Label();
            this.cbContent = new System.Windows.Forms.ComboBox();
            this.tt = new System.Windows.Forms.ToolTip(this.components);
            this.gbConnection.SuspendLayout();
            this.gbAction.SuspendLayout();
            this.gbSchedule.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbAction
            // 
            this.gbAction.Controls.Add(this.cbContent);
            this.gbAction.Controls.Add(this.labelContent);
            this.gbAction.Controls.Add(this.checkDualSensor);
            this.gbAction.Controls.Add(this.lblDownloadFormat);
            this.gbAction.Controls.Add(this.cbDownloadFormat);
            this.gbAction.Controls.Add(this.textRightDigits);
            this.gbAction.Controls.Add(this.lblRightDigits);
            this.gbAction.Size = new System.Drawing.Size(304, 320);
            this.gbAction.Controls.SetChildIndex(this.checkSeparateDateTime, 0);
            this.gbAction.Controls.SetChildIndex(this.checkLimit, 0);
            this.gbAction.Controls.SetChildIndex(this.checkOneFilePerDownload, 0);
            this.gbAction.Controls.SetChildIndex(this.textDelimiter, 0);
            this.gbAction.Controls.SetChildIndex(this.lblDelimiter, 0);
            this.gbAction.Controls.SetChildIndex(this.btnChangeLocalFile, 0);
            this.gbAction.Controls.SetChildIndex(this.lblLocalFile, 0);
            this.gbAction.Controls.SetChildIndex(this.textLocalFile, 0);
            this.gbAction.Controls.SetChildIndex(this.labelRemoteFile, 0);
            this.gbAction.Controls.SetChildIndex(this.textRemoteFile, 0);
            this.gbAction.Controls.SetChildIndex(this.lblAction, 0);
            this.gbAction.Controls.SetChildIndex(this.cbAction, 0);
            this.gbAction.Controls.SetChildIndex(this.textLocalTimeOffset, 0);
            this.gbAction.Controls.SetChildIndex(this.lblLocalTimeOffset, 0);
            this.gbAction.Controls.SetChildIndex(this.cbDownloadType, 0);
            this.gbAction.Controls.SetChildIndex(this.lblDownloadType, 0);
            this.gbAction.Controls.SetChildIndex(this.textDownloadSpan, 0);
            this.gbAction.Controls.SetChildIndex(this.lblDownloadSpan, 0);
            this.gbAction.Controls.SetChildIndex(this.lblOutputFile, 0);
            this.gbAction.Controls.SetChildIndex(this.textOutputFile, 0);
            this.gbAction.Controls.SetChildIndex(this.lblRightDigits, 0);
            this.gbAction.Controls.SetChildIndex(this.textRightDigits, 0);
            this.gbAction.Controls.SetChildIndex(this.btnChangeOutputFile, 0);
            this.gbAction.Controls.SetChildIndex(this.cbDownloadFormat, 0);
            this.gbAction.Controls.SetChildIndex(this.lblDownloadFormat, 0);
            this.gbAction.Controls.SetChildIndex(this.checkDualSensor, 0);
            this.gbAction.Controls.SetChildIndex(this.labelContent, 0);
            this.gbAction.Controls.SetChildIndex(this.cbContent, 0);
            // 
            // textOutputFile
            // 
            this.textOutputFile.Text = "d:\\Incoming\\SDR.csv";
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
            this.btnCancel.Location = new System.Drawing.Point(435, 348);
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(354, 348);
            // 
            // checkDualSensor
            // 
            this.checkDualSensor.AutoSize = true;
            this.checkDualSensor.Location = new System.Drawing.Point(49, 293);
            this.checkDualSensor.Name = "checkDualSensor";
            this.checkDualSensor.Size = new System.Drawing.Size(82, 17);
            this.checkDualSensor.TabIndex = 15;
            this.checkDualSensor.Text = "Dual sensor";
            this.tt.SetToolTip(this.checkDualSensor, "Must be checked only when the device has dual sensors enabled in the setup. ");
            this.checkDualSensor.UseVisualStyleBackColor = true;
            // 
            // lblRightDigits
            // 
            this.lblRightDigits.AutoSize = true;
            this.lblRightDigits.Location = new System.Drawing.Point(40, 263);
            this.lblRightDigits.Name = "lblRightDigits";
            this.lblRightDigits.Size = new System.Drawing.Size(62, 13);
            this.lblRightDigits.TabIndex = 95;
            this.lblRightDigits.Text = "Right digits:";
            // 
            // textRightDigits
            // 
            this.textRightDigits.Location = new System.Drawing.Point(108, 260);
            this.textRightDigits.Name = "textRightDigits";
            this.textRightDigits.Size = new System.Drawing.Size(26, 20);
            this.textRightDigits.TabIndex = 13;
            this.tt.SetToolTip(this.textRightDigits, "The number of places right of the decimal to include when formatting downloaded d" +
        "ata. ");
            // 
            // lblDownloadFormat
            // 
            this.lblDownloadFormat.AutoSize = true;
            this.lblDownloadFormat.Location = new System.Drawing.Point(32, 234);
            this.lblDownloadFormat.Name = "lblDownloadFormat";
            this.lblDownloadFormat.Size = new System.Drawing.Size(90, 13);
            this.lblDownloadFormat.TabIndex = 93;
            this.lblDownloadFormat.Text = "Download format:";
            // 
            // cbDownloadFormat
            // 
            this.cbDownloadFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbDownloadFormat.FormattingEnabled = true;
            this.cbDownloadFormat.Location = new System.Drawing.Point(128, 231);
            this.cbDownloadFormat.Name = "cbDownloadFormat";
            this.cbDownloadFormat.Size = new System.Drawing.Size(106, 21);
            this.cbDownloadFormat.TabIndex = 12;
            this.tt.SetToolTip(this.cbDownloadFormat, "Selects the format of the downloaded data. ");
            // 
            // labelContent
            // 
            this.labelContent.AutoSize = true;
            this.labelContent.Location = new System.Drawing.Point(147, 263);
            this.labelContent.Name = "labelContent";
            this.labelContent.Size = new System.Drawing.Size(47, 13);
            this.labelContent.TabIndex = 96;
            this.labelContent.Text = "Content:";
            // 
            // cbContent
            // 
            this.cbContent.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbContent.FormattingEnabled = true;
            this.cbContent.Location = new System.Drawing.Point(200, 259);
            this.cbContent.Name = "cbContent";
            this.cbContent.Size = new System.Drawing.Size(64, 21);
            this.cbContent.TabIndex = 14;
            this.tt.SetToolTip(this.cbContent, "The content to include in the downloaded data. ");
            // 
            // SDRTaskDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(523, 383);
            this.Name = "SDRTaskDlg";
            this.Text = "SDR Task Properties";
            this.gbConnection.ResumeLayout(false);
            this.gbConnection.PerformLayout();
            this.gbAction.ResumeLayout(false);
            this.gbAction.PerformLayout();
            this.gbSchedule.ResumeLayout(false);
            this.gbSchedule.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        protected System.Windows.Forms.Label lblRightDigits;
        protected System.Windows.Forms.TextBox textRightDigits;
        protected System.Windows.Forms.Label lblDownloadFormat;
        protected System.Windows.Forms.ComboBox cbDownloadFormat;
        protected System.Windows.Forms.CheckBox checkDualSensor;
        private System.Windows.Forms.ComboBox cbContent;
        private System.Windows.Forms.Label labelContent;
        private System.Windows.Forms.ToolTip tt;
    }
}
