/*
 * Dialog for a radar schedule entry: it lays out the inherited monitor controls, sets its size and
 * title, and keeps the entry's task as a RadarTask.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AutoPoll
{
	//====================
	// RadarTaskDlg Class
	//====================

	public class RadarTaskDlg : MonitorTaskDlg
	{
		private System.ComponentModel.IContainer components;
		private RadarTask			radarTask;


		//=================
		// TaskDlg Methods
		//=================

		// Dispose

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		// InitializeComponent

		private void InitializeComponent()
		{
			this.gbConnection.SuspendLayout();
			this.gbAction.SuspendLayout();
			this.gbSchedule.SuspendLayout();
			this.SuspendLayout();
			//
			// dtpInterval
			//
			this.dtpInterval.Value = new System.DateTime(2008, 10, 24, 4, 0, 0, 0);
			//
			// dtpTime
			//
			this.dtpTime.Value = new System.DateTime(2008, 10, 24, 0, 0, 0, 0);
			//
			// RadarTaskDlg
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.ClientSize = new System.Drawing.Size(523, 410);
			this.Name = "RadarTaskDlg";
			this.Text = "Radar Task Properties";
			this.gbConnection.ResumeLayout(false);
			this.gbConnection.PerformLayout();
			this.gbAction.ResumeLayout(false);
			this.gbAction.PerformLayout();
			this.gbSchedule.ResumeLayout(false);
			this.gbSchedule.PerformLayout();
			this.ResumeLayout(false);
		}

		public RadarTaskDlg(ScheduleEntry sched) : base (sched)
		{
			// Setup runs with inhibitChangeDetect raised by one; it is lowered at the end so its
			// earlier value returns.
			++inhibitChangeDetect;

			//
			// Windows Form Designer support
			//
			this.InitializeComponent();

			// The cast throws InvalidCastException if sched.Task is not a RadarTask.
			radarTask = (RadarTask)sched.Task;

			--inhibitChangeDetect;
		}
	}
}
