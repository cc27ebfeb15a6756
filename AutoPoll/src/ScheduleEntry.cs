using System;
using System.Timers;
using System.Diagnostics;
using System.Net.Sockets;
using System.IO.Ports;
using System.Threading;
using System.Runtime.Serialization;
namespace AutoPoll
{
	// This class holds a schedule entry and an associated task.
	[Serializable]
	public class ScheduleEntry
	{
		// serialized data members
		protected string name; // name element for menu display
		protected bool enabled; // true if enabled
		protected TimeSpan tsTime; // offset time - if interval is 4 hr, this would be 0:50:23 for 50 minutes 23 seconds after the hour. 
		protected TimeSpan tsInterval; // time interval between executions 
		protected int retries; // number of times to retry when a failure occurs
		protected Task task; // this schedule's task.
		// non-serialized data members
		[NonSerialized]
		protected bool paused = false; // application will not execute this entry when paused is true
		[NonSerialized]
		protected bool error = false; // set true upon any execution error
		[NonSerialized]
		protected string status = "Ok"; // last execution status
		[NonSerialized]
		protected DateTime dtLast = new DateTime(0); // last execution date and time - DateTime(0) means none
		[NonSerialized]
		protected ManualResetEvent stopSignal = new ManualResetEvent( false ); // use for stop thread signaling
		[NonSerialized]
		protected ManualResetEvent executeNowSignal = new ManualResetEvent( false ); // use for executeNow thread signaling
		[NonSerialized]
		protected Thread t; // execution thread for this entry
		
		// serialized data members that need to be ignored for backwards compatibility
		[OptionalField( VersionAdded=2 )]
		protected int retryDelay = 10; // number of seconds between retries

		public string Name { get { return name; } set { name = value; } } // menu element name
		public bool Enabled { get { return enabled; } set { enabled = value; } } // true if activel enabled
		public bool Paused { get { return paused; } set { paused = value; } } // will not execute when paused
		public TimeSpan Time { get { return tsTime; } set { tsTime = value; } } // offset of execution time from interval boundary
		public TimeSpan Interval { get { return tsInterval; } set { tsInterval = value; } } // time interval between executions
		public bool IsContinuous { get { return task.IsContinuous; } } // Tells us if the task expects to do continuous polling
		public DateTime TimeOfLastExecution { get { return dtLast; } } // Used by broadcast server 
		public string LastTime // Last execution date and time - "None" is returned if last is DateTime(0)
		{
			get
			{
				// DateTime(0) means no execution has happened yet.
				if( dtLast.Ticks == new DateTime( 0 ).Ticks )
					return "None";
				else
					return dtLast.ToString();
			}
		}
		public string NextTime // Next execution date and time - "None" is returned if not enabled, "Paused" if paused, "Running" if busy executing
		{
			get
			{
				// Order sets precedence: running, then disabled, then paused.
				if( task.IsExecuting ) // running overrides other conditions
					return "Running";
				if( !enabled )
					return "None";
				if( paused )
					return "Paused";
				return NextScheduledTime( DateTime.Now, tsInterval, tsTime ).ToString();
			}
		}
		public int Retries { get { return retries; } set { retries = value; } } // retries upon failure
		public int RetryDelay { get { return retryDelay; } set { retryDelay = value; } } // sec between retries
		public bool Error 
		{ 
			get { return task.Error || error; } 
			// The setter only clears. Setting true is ignored, and so is clearing while the task
			// executes.
			set { if( ! value && !task.IsExecuting )
				{
					error = task.Error = value; status = "Ok";
				}
			} 
		} // last execution failed for any reason
		public string Status
		{
			get
			{
				// While executing or failed, the task's own status wins over the entry's.
				if( task.IsExecuting || task.Error )
					return task.Status;
				if( error )
					return status;
				else
					return "Ok";
			}
		}
		public Task Task { get { return task; } set { task = value; } } // task to procress when scheduled time arrives
		public bool IsRunning // Test to see if thread is running
		{
			get
			{
				// True only for a thread that has been started and has not finished.
				if( t != null && t.IsAlive && ( ( t.ThreadState & ( System.Threading.ThreadState.Unstarted | System.Threading.ThreadState.Stopped ) ) == 0 ) )
					return true;
				else
					return false;
			}
		}

		public ScheduleEntry()
		{
			name = "Station";
			enabled = false;
			tsTime = new TimeSpan( 0 );
			tsInterval = new TimeSpan( 4, 0, 0 );
			// One retry allows up to two executions per scheduled run.
			retries = 1;
			task = new Task( this );
		}

		// Start the execution thread
		public void Start()
		{
			if( !IsRunning )
			{
				// Cleared first, or a signal left set by an earlier Stop would end the new thread
				// at once.
				stopSignal.Reset();
				Error = false;
				status = "Ok";
				t = new Thread( this.Thread );
				t.Start();
			}
		}

		// Run this task now
		public void ExecuteNow()
		{
			// Ignored unless the thread is live and idle, so a run-now request never overlaps an
			// execution.
			if( IsRunning && !task.IsExecuting )
			{
				Error = false;
				status = "Signaling Run Now...";
				Trace.WriteLine( "Signaling " + Name + " to RunNow." );
				executeNowSignal.Set();
			}
		}

		// Stop the thread. The use of a signal here prevents the thread from getting stuck inside a data base access
		// ( or any other place our code doesnt know about. ) True thread abort is only used to handle exceptions when
		// there is a failure, ( plus exit code ) or to force a stopped task to stop right now. 
		public void Stop()
		{
			// The loop ends only after the current execution returns; Cancel shortens that wait.
			stopSignal.Set();
			if( task.IsExecuting )
				task.Cancel();
		}
		
		// Terminate the thread. This just attempts to abort the thread id OS's cooperation. See MSDN for Thread.Abort() function.
		public void Terminate()
		{ 
			t.Abort();
		}

		// This is the execution thread. 
		protected void Thread()
		{
			while( !stopSignal.WaitOne( 0, false ) )
			{
				try
				{
					// A zero interval would put the next run at the current time, so it is forced
					// to 1 second.
					if( tsInterval.Ticks == 0 )
					{
						Trace.WriteLine( "Interval is 0! Setting to 1 sec." );
						tsInterval = new TimeSpan( 0, 0, 1 );
					}

					// Read once, so scheduling, retries and broadcast agree for this pass.
					bool bContinuous = IsContinuous;
					// Compute next execution date and time, after the last one, since the wait can end a moment early
					DateTime dtScheduled = bContinuous ? DateTime.Now.AddSeconds( 1 ) : NextScheduledTime( DateTime.Now > dtLast ? DateTime.Now : dtLast, tsInterval, tsTime );
					
					// Compute timeout - this is the amount of time until next scheduled execution is reached
					TimeSpan tsWaitTimeout = enabled ? dtScheduled - DateTime.Now : new TimeSpan( 0, 0, 0, 0, -1 );

					// Wait for scheduled next execution to arrive. Also, allow other signals to interrupt the wait.
					// If the entry is not enabled, the wait is infinite; if it is paused, the scheduled execution is skipped.
					WaitHandle[] waitHandles = new WaitHandle[] {executeNowSignal, stopSignal };
					// Results: TIMEOUT==258 triggers execute, EVENT1==0 triggers execution, EVENT2==1 triggers termination of thread. 
					int signalResult = WaitHandle.WaitAny( waitHandles, tsWaitTimeout, false );

					if( signalResult == WaitHandle.WaitTimeout )
					{
						// A paused entry skips this run, and the loop schedules the next boundary.
						if( !paused )
						{
							int tryno = 0;
							string location = "task \"" + Name + "\", action \"" + task.ActionID + "\"";
							while( true ) 
							{
								if( tryno == 0 )
									Trace.WriteLine( "Executing " + location );
								else
								{
									// Stop is checked only after an execution, so it waits out
									// this delay.
									System.Threading.Thread.Sleep( retryDelay * 1000 );
									Trace.WriteLine( "Retrying " + location );
								}
								task.Execute( dtScheduled );
								// Records the scheduled time, not the time the execution finished.
								dtLast = dtScheduled;
								// With Retries = 1 there are at most 2 executions. A continuous
								// task never retries.
								if( ++tryno >= Retries + 1 || !task.Error || stopSignal.WaitOne( 0, false ) || bContinuous )
									break;
							}
							task.Stats.AddAttempt( !Error, tryno > 1, task.LastData.Length );
						}
					}
					else if( signalResult == 0 ) // Got executeNow signal
					{
						DateTime dtImmediate = DateTime.Now;
						task.Execute( dtImmediate );
						dtLast = dtImmediate;
						// Reset after the run, or the manual-reset event would trigger again on
						// every pass.
						executeNowSignal.Reset();
						task.Stats.AddAttempt( !Error, false, task.LastData.Length );

					}
					else if( signalResult == 1 ) // Got stop signal
					{
						break;
					}

					// Broadcast result to other programs, so they can be updated 
					if( BroadcastServer.Enabled && signalResult != 1 && !bContinuous )
						Broadcast();
				}
				catch( ThreadAbortException ) // cancel hammered us
				{
					// The runtime rethrows ThreadAbortException after this block, so the loop and
					// the Reset below are not reached.
					Trace.WriteLine( "Forcefully terminated " + Name + "." );
					status = "Terminated.";
					error = true;
				}
				catch( Exception ex )
				{
					// Other exceptions keep the thread looping; the next pass recomputes the
					// schedule.
					Trace.WriteLine( "An unhandled exception occurred in entry \"" + Name + "\"." );
					Trace.WriteLine( "Exception message: " + ex.Message );
					status = "Exception " + ex.Message;
					error = true;
				}
			} // while 1
			// Cleared so a later Start begins with an unsignaled stop event.
			stopSignal.Reset();
		}

		// This is used to send broadcasted XML datagram to other applications, so that they can be updated with the results of
		// this schedule.
		protected void Broadcast()
		{
			BroadcastHeader bch = new BroadcastHeader();
			bch.Name = Name;
			bch.Type = task.TypeID;
			bch.Action = task.ActionID;
			if( task.Error )
				bch.Error = task.Status;
			else
				bch.Error = "";
			bch.DataLength = task.LastData.Length;

			BroadcastServer.Write( task.LastData, bch );
		}

		// This function computes the next scheduled date and time, given the starting date, time interval and a time offset.
		// The result is the first interval boundary plus offset that falls after dtStart.
		protected static DateTime NextScheduledTime( DateTime dtStart, TimeSpan tsInterval, TimeSpan tsOffset )
		{ 
			DateTime dtAdjusted;
			if( tsInterval.Ticks > 0 )
			{
				// Boundaries count from DateTime tick 0. With a 4 h interval and a 0:50:23 offset,
				// 09:00 gives 12:50:23, and 08:50:23 also gives 12:50:23, since the result must be
				// later. Only intervals that divide 24 h fall at the same clock times each day.
				long intervals = ( dtStart.Ticks + tsInterval.Ticks - tsOffset.Ticks ) / tsInterval.Ticks;
				dtAdjusted = new DateTime( intervals * tsInterval.Ticks + tsOffset.Ticks );
			}
			else
				dtAdjusted = dtStart;
			return dtAdjusted;

		}

		// When we are deserialized from file, some of our non-serializeable members need to be initialized
		[OnDeserializing]
		private void OnDeserializing( StreamingContext sc )
		{
			// Field initializers do not run during deserialization, so the events and runtime
			// state would otherwise be null or zero. retryDelay keeps its default when an older
			// file lacks it.
			paused = false;
			error = false;
			status = "Ok";
			dtLast = new DateTime(0);
			retryDelay = 10;
			stopSignal = new ManualResetEvent( false );
			executeNowSignal = new ManualResetEvent( false );
		}
		// When it is deserialized we need to make sure our owner is this shedule entry, since load will make a new one.
		[OnDeserialized]
		private void OnDeserialized( StreamingContext context )
		{
			// Points the task back at this entry, which is a new object after loading.
			task.Schedule = this;
		}

	} // class ScheduleEntry
}
