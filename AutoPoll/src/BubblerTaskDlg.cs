/*
 * Shows the properties dialog for a schedule entry whose task is a BubblerTask, reusing the
 * controls of MonitorTaskDlg and changing only some defaults, the window size and the caption.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;
namespace AutoPoll
{
	public class BubblerTaskDlg : MonitorTaskDlg
	{
		private System.ComponentModel.IContainer components;
		private BubblerTask bubblerTask;
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
				components.Dispose();
			base.Dispose( disposing );
		}
		/// <summary>
		/// Runs after the base constructor has built the dialog, so the values set here replace the
		/// inherited defaults.
		/// </summary>
		private void InitializeComponent()
		{
			gbConnection.SuspendLayout();
			gbAction.SuspendLayout();
			gbSchedule.SuspendLayout();
			this.SuspendLayout();
			// 
			// textOutputFile
			// 
			this.textOutputFile.Text = "D:\\SDF\\AutoPoll\\Scratch\\SDR.csv";
			// 
			// dtpInterval
			// 
			this.dtpInterval.Value = new System.DateTime( 2008, 10, 31, 4, 0, 0, 0 );
			// 
			// dtpTime
			// 
			this.dtpTime.Value = new System.DateTime( 2008, 10, 31, 0, 0, 0, 0 );
			
			// 
			// BubblerTaskDlg
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.ClientSize = new System.Drawing.Size( 523, 410 );
			
			this.Name = "BubblerTaskDlg";
			this.Text = "Bubbler Task Properties";
			gbConnection.ResumeLayout( false );
			gbConnection.PerformLayout();
			gbAction.ResumeLayout( false );
			gbAction.PerformLayout();
			gbSchedule.ResumeLayout( false );
			gbSchedule.PerformLayout();
			this.ResumeLayout( false );

		}

		public BubblerTaskDlg(	ScheduleEntry sched ): base( sched )
		{
			// Held raised while the controls are filled in, and paired with the decrement below.
			inhibitChangeDetect++;
			InitializeComponent();
			// Throws InvalidCastException unless the entry's task is a BubblerTask.
			bubblerTask = ( BubblerTask )sched.Task;
			inhibitChangeDetect--;
		}
	}
}
