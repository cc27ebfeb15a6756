/*
 * Dialog for editing a DitchMaster schedule entry. It reuses the base SDR task dialog's controls
 * and only changes their defaults and layout. It keeps the entry's task, cast to DitchMasterTask,
 * in a field.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AutoPoll
{
    public class DitchMasterTaskDlg : SDRTaskDlg
    {
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
        private DitchMasterTask dmTask;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            gbConnection.SuspendLayout();
            gbAction.SuspendLayout();
            gbSchedule.SuspendLayout();
            this.SuspendLayout();
            // 
            // textRightDigits
            // 
            this.textRightDigits.Text = "2";
            // 
            // checkDualSensor
            // 
            this.checkDualSensor.TabIndex = 0;
            // 
            // textOutputFile
            // 
            this.textOutputFile.Text = "d:\\SDF\\AutoPoll\\Scratch\\SDR.csv";
            // 
            // sfDlg
            // 
            this.sfDlg.InitialDirectory = "d:\\SDF\\AutoPoll\\Scratch\\";
            // 
            // dtpInterval
            // 
            this.dtpInterval.Value = new System.DateTime(2008, 7, 17, 4, 0, 0, 0);
            // 
            // dtpTime
            // 
            this.dtpTime.Value = new System.DateTime(2008, 7, 17, 0, 0, 0, 0);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(435, 349);
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(354, 349);
            // 
            // DitchMasterTaskDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(523, 383);
            this.Name = "DitchMasterTaskDlg";
            this.Text = "DitchMaster Task Properties";
            this.gbConnection.ResumeLayout(false);
            this.gbConnection.PerformLayout();
            this.gbAction.ResumeLayout(false);
            this.gbAction.PerformLayout();
            this.gbSchedule.ResumeLayout(false);
            this.gbSchedule.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion


		public DitchMasterTaskDlg(ScheduleEntry sched)
			: base(sched)
		{
            // The counter is raised around InitializeComponent so that change handlers which check
            // inhibitChangeDetect ignore events fired while designer defaults are applied.
            inhibitChangeDetect++;

			InitializeComponent();

			dmTask = (DitchMasterTask)sched.Task;

            inhibitChangeDetect--;
		}
	}
}
