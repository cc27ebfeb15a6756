namespace AutoPoll
{
    partial class ST0CaptureSettingsDlg
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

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
            this.gbCaptureFiles = new System.Windows.Forms.GroupBox();
            this.btnChangeCommandFile = new System.Windows.Forms.Button();
            this.lblSelfTimed = new System.Windows.Forms.Label();
            this.lblAlarmFile = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.textCommandResponseFile = new System.Windows.Forms.TextBox();
            this.btnChangeForcedFile = new System.Windows.Forms.Button();
            this.textForcedFile = new System.Windows.Forms.TextBox();
            this.btnChangeAlarmFile = new System.Windows.Forms.Button();
            this.textAlarmFile = new System.Windows.Forms.TextBox();
            this.btnChangeSelfTimedFile = new System.Windows.Forms.Button();
            this.textSelfTimedFile = new System.Windows.Forms.TextBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.tt = new System.Windows.Forms.ToolTip(this.components);
            this.textServerPassword = new System.Windows.Forms.TextBox();
            this.textCommandsToSendEveryTime = new System.Windows.Forms.TextBox();
            this.textCommandsToSendOnce = new System.Windows.Forms.TextBox();
            this.checkKeepAlive = new System.Windows.Forms.CheckBox();
            this.textKeepAliveSecs = new System.Windows.Forms.TextBox();
            this.lblSeconds = new System.Windows.Forms.Label();
            this.btnOk = new System.Windows.Forms.Button();
            this.lblSharedSecret = new System.Windows.Forms.Label();
            this.lblCommands = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.sfDlg = new System.Windows.Forms.SaveFileDialog();
            this.gbCaptureFiles.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbCaptureFiles
            // 
            this.gbCaptureFiles.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.gbCaptureFiles.Controls.Add(this.btnChangeCommandFile);
            this.gbCaptureFiles.Controls.Add(this.lblSelfTimed);
            this.gbCaptureFiles.Controls.Add(this.lblAlarmFile);
            this.gbCaptureFiles.Controls.Add(this.label2);
            this.gbCaptureFiles.Controls.Add(this.label3);
            this.gbCaptureFiles.Controls.Add(this.textCommandResponseFile);
            this.gbCaptureFiles.Controls.Add(this.btnChangeForcedFile);
            this.gbCaptureFiles.Controls.Add(this.textForcedFile);
            this.gbCaptureFiles.Controls.Add(this.btnChangeAlarmFile);
            this.gbCaptureFiles.Controls.Add(this.textAlarmFile);
            this.gbCaptureFiles.Controls.Add(this.btnChangeSelfTimedFile);
            this.gbCaptureFiles.Controls.Add(this.textSelfTimedFile);
            this.gbCaptureFiles.Location = new System.Drawing.Point(12, 12);
            this.gbCaptureFiles.Name = "gbCaptureFiles";
            this.gbCaptureFiles.Size = new System.Drawing.Size(433, 136);
            this.gbCaptureFiles.TabIndex = 75;
            this.gbCaptureFiles.TabStop = false;
            this.gbCaptureFiles.Text = "Capture Files";
            // 
            // btnChangeCommandFile
            // 
            this.btnChangeCommandFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnChangeCommandFile.Location = new System.Drawing.Point(393, 95);
            this.btnChangeCommandFile.Name = "btnChangeCommandFile";
            this.btnChangeCommandFile.Size = new System.Drawing.Size(25, 23);
            this.btnChangeCommandFile.TabIndex = 85;
            this.btnChangeCommandFile.Text = "...";
            this.btnChangeCommandFile.UseVisualStyleBackColor = true;
            this.btnChangeCommandFile.Click += new System.EventHandler(this.OnBrowseCaptureFile);
            // 
            // lblSelfTimed
            // 
            this.lblSelfTimed.AutoSize = true;
            this.lblSelfTimed.Location = new System.Drawing.Point(55, 26);
            this.lblSelfTimed.Name = "lblSelfTimed";
            this.lblSelfTimed.Size = new System.Drawing.Size(72, 13);
            this.lblSelfTimed.TabIndex = 77;
            this.lblSelfTimed.Text = "Self-timed txs:";
            // 
            // lblAlarmFile
            // 
            this.lblAlarmFile.AutoSize = true;
            this.lblAlarmFile.Location = new System.Drawing.Point(75, 48);
            this.lblAlarmFile.Name = "lblAlarmFile";
            this.lblAlarmFile.Size = new System.Drawing.Size(52, 13);
            this.lblAlarmFile.TabIndex = 80;
            this.lblAlarmFile.Text = "Alarm txs:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 100);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(115, 13);
            this.label2.TabIndex = 83;
            this.label2.Text = "Commands/responses:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(68, 74);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(59, 13);
            this.label3.TabIndex = 86;
            this.label3.Text = "Forced txs:";
            // 
            // textCommandResponseFile
            // 
            this.textCommandResponseFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textCommandResponseFile.Location = new System.Drawing.Point(133, 97);
            this.textCommandResponseFile.Name = "textCommandResponseFile";
            this.textCommandResponseFile.Size = new System.Drawing.Size(254, 20);
            this.textCommandResponseFile.TabIndex = 84;
            this.tt.SetToolTip(this.textCommandResponseFile, "Path to commands and responses capture file (double click to open)");
            this.textCommandResponseFile.DoubleClick += new System.EventHandler(this.OnDoubleClickFile);
            // 
            // btnChangeForcedFile
            // 
            this.btnChangeForcedFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnChangeForcedFile.Location = new System.Drawing.Point(393, 69);
            this.btnChangeForcedFile.Name = "btnChangeForcedFile";
            this.btnChangeForcedFile.Size = new System.Drawing.Size(25, 23);
            this.btnChangeForcedFile.TabIndex = 82;
            this.btnChangeForcedFile.Text = "...";
            this.btnChangeForcedFile.UseVisualStyleBackColor = true;
            this.btnChangeForcedFile.Click += new System.EventHandler(this.OnBrowseCaptureFile);
            // 
            // textForcedFile
            // 
            this.textForcedFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textForcedFile.Location = new System.Drawing.Point(133, 71);
            this.textForcedFile.Name = "textForcedFile";
            this.textForcedFile.Size = new System.Drawing.Size(254, 20);
            this.textForcedFile.TabIndex = 81;
            this.tt.SetToolTip(this.textForcedFile, "Path to forced transmission capture file (double click to open)");
            this.textForcedFile.DoubleClick += new System.EventHandler(this.OnDoubleClickFile);
            // 
            // btnChangeAlarmFile
            // 
            this.btnChangeAlarmFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnChangeAlarmFile.Location = new System.Drawing.Point(393, 43);
            this.btnChangeAlarmFile.Name = "btnChangeAlarmFile";
            this.btnChangeAlarmFile.Size = new System.Drawing.Size(25, 23);
            this.btnChangeAlarmFile.TabIndex = 79;
            this.btnChangeAlarmFile.Text = "...";
            this.btnChangeAlarmFile.UseVisualStyleBackColor = true;
            this.btnChangeAlarmFile.Click += new System.EventHandler(this.OnBrowseCaptureFile);
            // 
            // textAlarmFile
            // 
            this.textAlarmFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textAlarmFile.Location = new System.Drawing.Point(133, 45);
            this.textAlarmFile.Name = "textAlarmFile";
            this.textAlarmFile.Size = new System.Drawing.Size(254, 20);
            this.textAlarmFile.TabIndex = 78;
            this.tt.SetToolTip(this.textAlarmFile, "Path to alarm transmission capture file (double click to open)");
            this.textAlarmFile.DoubleClick += new System.EventHandler(this.OnDoubleClickFile);
            // 
            // btnChangeSelfTimedFile
            // 
            this.btnChangeSelfTimedFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnChangeSelfTimedFile.Location = new System.Drawing.Point(393, 17);
            this.btnChangeSelfTimedFile.Name = "btnChangeSelfTimedFile";
            this.btnChangeSelfTimedFile.Size = new System.Drawing.Size(25, 23);
            this.btnChangeSelfTimedFile.TabIndex = 76;
            this.btnChangeSelfTimedFile.Text = "...";
            this.btnChangeSelfTimedFile.UseVisualStyleBackColor = true;
            this.btnChangeSelfTimedFile.Click += new System.EventHandler(this.OnBrowseCaptureFile);
            // 
            // textSelfTimedFile
            // 
            this.textSelfTimedFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.textSelfTimedFile.Location = new System.Drawing.Point(133, 19);
            this.textSelfTimedFile.Name = "textSelfTimedFile";
            this.textSelfTimedFile.Size = new System.Drawing.Size(254, 20);
            this.textSelfTimedFile.TabIndex = 75;
            this.tt.SetToolTip(this.textSelfTimedFile, "Path to self-timed transmission capture file (double click to open)");
            this.textSelfTimedFile.DoubleClick += new System.EventHandler(this.OnDoubleClickFile);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(370, 417);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 76;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // textServerPassword
            // 
            this.textServerPassword.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.textServerPassword.Location = new System.Drawing.Point(359, 157);
            this.textServerPassword.Name = "textServerPassword";
            this.textServerPassword.Size = new System.Drawing.Size(86, 20);
            this.textServerPassword.TabIndex = 89;
            this.tt.SetToolTip(this.textServerPassword, "Word or phrase to expect from logger when connecting to Autopoll");
            // 
            // textCommandsToSendEveryTime
            // 
            this.textCommandsToSendEveryTime.AcceptsReturn = true;
            this.textCommandsToSendEveryTime.Location = new System.Drawing.Point(12, 204);
            this.textCommandsToSendEveryTime.Multiline = true;
            this.textCommandsToSendEveryTime.Name = "textCommandsToSendEveryTime";
            this.textCommandsToSendEveryTime.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textCommandsToSendEveryTime.Size = new System.Drawing.Size(433, 90);
            this.textCommandsToSendEveryTime.TabIndex = 91;
            this.tt.SetToolTip(this.textCommandsToSendEveryTime, "Enter commands to send to logger every time");
            this.textCommandsToSendEveryTime.WordWrap = false;
            // 
            // textCommandsToSendOnce
            // 
            this.textCommandsToSendOnce.AcceptsReturn = true;
            this.textCommandsToSendOnce.Location = new System.Drawing.Point(12, 318);
            this.textCommandsToSendOnce.Multiline = true;
            this.textCommandsToSendOnce.Name = "textCommandsToSendOnce";
            this.textCommandsToSendOnce.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textCommandsToSendOnce.Size = new System.Drawing.Size(433, 90);
            this.textCommandsToSendOnce.TabIndex = 94;
            this.tt.SetToolTip(this.textCommandsToSendOnce, "Enter commands to send to logger only on the next connection");
            this.textCommandsToSendOnce.WordWrap = false;
            // 
            // checkKeepAlive
            // 
            this.checkKeepAlive.AutoSize = true;
            this.checkKeepAlive.Location = new System.Drawing.Point(12, 160);
            this.checkKeepAlive.Name = "checkKeepAlive";
            this.checkKeepAlive.Size = new System.Drawing.Size(150, 17);
            this.checkKeepAlive.TabIndex = 78;
            this.checkKeepAlive.Text = "Keep connection alive for ";
            this.checkKeepAlive.UseVisualStyleBackColor = true;
            // 
            // textKeepAliveSecs
            // 
            this.textKeepAliveSecs.Location = new System.Drawing.Point(160, 158);
            this.textKeepAliveSecs.Name = "textKeepAliveSecs";
            this.textKeepAliveSecs.Size = new System.Drawing.Size(44, 20);
            this.textKeepAliveSecs.TabIndex = 79;
            // 
            // lblSeconds
            // 
            this.lblSeconds.AutoSize = true;
            this.lblSeconds.Location = new System.Drawing.Point(208, 161);
            this.lblSeconds.Name = "lblSeconds";
            this.lblSeconds.Size = new System.Drawing.Size(47, 13);
            this.lblSeconds.TabIndex = 80;
            this.lblSeconds.Text = "seconds";
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(289, 417);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 88;
            this.btnOk.Text = "Ok";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.OnOk);
            // 
            // lblSharedSecret
            // 
            this.lblSharedSecret.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lblSharedSecret.AutoSize = true;
            this.lblSharedSecret.Location = new System.Drawing.Point(264, 161);
            this.lblSharedSecret.Name = "lblSharedSecret";
            this.lblSharedSecret.Size = new System.Drawing.Size(89, 13);
            this.lblSharedSecret.TabIndex = 90;
            this.lblSharedSecret.Text = "Server password:";
            // 
            // lblCommands
            // 
            this.lblCommands.AutoSize = true;
            this.lblCommands.Location = new System.Drawing.Point(12, 188);
            this.lblCommands.Name = "lblCommands";
            this.lblCommands.Size = new System.Drawing.Size(200, 13);
            this.lblCommands.TabIndex = 92;
            this.lblCommands.Text = "Commands to send on every connection:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 302);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(216, 13);
            this.label1.TabIndex = 95;
            this.label1.Text = "Commands to send only on next connection:";
            // 
            // ST0CaptureSettingsDlg
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(457, 452);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textCommandsToSendOnce);
            this.Controls.Add(this.lblCommands);
            this.Controls.Add(this.textCommandsToSendEveryTime);
            this.Controls.Add(this.textServerPassword);
            this.Controls.Add(this.lblSharedSecret);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.lblSeconds);
            this.Controls.Add(this.textKeepAliveSecs);
            this.Controls.Add(this.checkKeepAlive);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.gbCaptureFiles);
            this.MinimumSize = new System.Drawing.Size(473, 406);
            this.Name = "ST0CaptureSettingsDlg";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Capture Settings";
            this.Load += new System.EventHandler(this.OnFormLoad);
            this.gbCaptureFiles.ResumeLayout(false);
            this.gbCaptureFiles.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.GroupBox gbCaptureFiles;
        protected System.Windows.Forms.Button btnChangeCommandFile;
        protected System.Windows.Forms.TextBox textCommandResponseFile;
        protected System.Windows.Forms.Label label3;
        protected System.Windows.Forms.Button btnChangeForcedFile;
        protected System.Windows.Forms.TextBox textForcedFile;
        protected System.Windows.Forms.Label label2;
        protected System.Windows.Forms.Button btnChangeAlarmFile;
        protected System.Windows.Forms.TextBox textAlarmFile;
        protected System.Windows.Forms.Label lblAlarmFile;
        protected System.Windows.Forms.Button btnChangeSelfTimedFile;
        protected System.Windows.Forms.TextBox textSelfTimedFile;
        protected System.Windows.Forms.Label lblSelfTimed;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.ToolTip tt;
        private System.Windows.Forms.CheckBox checkKeepAlive;
        private System.Windows.Forms.TextBox textKeepAliveSecs;
        private System.Windows.Forms.Label lblSeconds;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.TextBox textServerPassword;
        private System.Windows.Forms.Label lblSharedSecret;
        private System.Windows.Forms.Label lblCommands;
        private System.Windows.Forms.TextBox textCommandsToSendEveryTime;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textCommandsToSendOnce;
        private System.Windows.Forms.SaveFileDialog sfDlg;
    }
}
