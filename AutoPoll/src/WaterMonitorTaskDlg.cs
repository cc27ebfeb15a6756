/*
 * Shows the properties dialog for a schedule entry whose task is a WaterMonitorTask, built on
 * SDRTaskDlg: it hides the dual-sensor option, replaces some defaults and sets the window size and
 * button positions.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;
namespace AutoPoll
{
	public class WaterMonitorTaskDlg : SDRTaskDlg
	{
		private WaterMonitorTask wmTask;
		private System.ComponentModel.IContainer components;

		public WaterMonitorTaskDlg( ScheduleEntry sched ): base( sched )
		{
			// Held raised during setup, and paired with the decrement below.
			inhibitChangeDetect++;
			InitializeComponent();
			// Throws InvalidCastException unless the entry's task is a WaterMonitorTask.
			wmTask = ( WaterMonitorTask )sched.Task;
			// This task type never shows the dual-sensor option.
			checkDualSensor.Hide();
			inhibitChangeDetect--;
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
				components.Dispose();
			base.Dispose( disposing );
		}

		/// <summary>
		/// Runs after the base constructor, so these assignments replace the inherited control
		/// defaults.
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
			this.checkDualSensor.Visible = false;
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
			this.dtpInterval.Value = new System.DateTime( 2008, 7, 17, 4, 0, 0, 0 );
			// 
			// dtpTime
			// 
			this.dtpTime.Value = new System.DateTime( 2008, 7, 17, 0, 0, 0, 0 );
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point( 436, 348 );
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point( 355, 348 );
			
			// 
			// WaterMonitorTaskDlg
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.ClientSize = new System.Drawing.Size( 523, 383 );
			
			this.Name = "WaterMonitorTaskDlg";
			this.Text = "Water Monitor Task Properties";
			gbConnection.ResumeLayout( false );
			gbConnection.PerformLayout();
			gbAction.ResumeLayout( false );
			gbAction.PerformLayout();
			gbSchedule.ResumeLayout( false );
			gbSchedule.PerformLayout();
			this.ResumeLayout( false );
		}
	}
}
