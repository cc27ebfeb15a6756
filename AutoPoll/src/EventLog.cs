/*
 * Sends Trace output to a text file that is appended to while logging is on. Start can first let
 * the user pick the file, which is then saved as the default. Start opens the stream and attaches
 * a listener. Stop writes closing lines and then detaches the listener.
 */
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

namespace AutoPoll
{
	// Used a static class for backwards compatibility. Was originally a MDI child window.
	// Note: this static class has no constructor so that it will *not* be static initialized unless one of it's members is invoked.
	static class EventLog
	{
		private static Stream streamTrace;
		private static MyTextWriterTraceListener traceFile;
		private static bool enabled = false;
		public static bool Enabled { get { return enabled; } }
		/// <summary>
		/// While logging, this is the open stream's path; otherwise it is the saved default.
		/// </summary>
		public static string FileName { get { if( enabled ) return ((FileStream)streamTrace).Name; else return APRegistry.DefaultEventLogFile; } }
		public static bool Start( bool prompt )
		{
			if( !enabled )
			{
				string path = APRegistry.DefaultEventLogFile;

				OpenFileDialog dlg = new OpenFileDialog();
				dlg.DefaultExt = "txt";
				dlg.Filter = @"Text files (*.txt)|*.txt|All files (*.*)|*.*";
				dlg.FileName = Path.GetFileName( path );
				dlg.InitialDirectory = Path.GetDirectoryName( path );
				dlg.CheckFileExists = false;

				if( prompt )
				{
					if( DialogResult.OK == dlg.ShowDialog() )
					{
						APRegistry.DefaultEventLogFile = dlg.FileName;
						path = dlg.FileName;
					}
					else return false;
				}

				try
				{
					// Append keeps earlier entries, and FileShare.Read lets others read the log
					// while it is written.
					streamTrace = new FileStream( path, FileMode.Append, FileAccess.Write, FileShare.Read );
					traceFile = new MyTextWriterTraceListener( streamTrace );
					Trace.Listeners.Add( traceFile );
					// Set only after the listener is attached, so a failed open leaves it false
					// and Start returns false.
					enabled = true;
					Trace.WriteLine( "Started event logging." );
				}
				catch( System.Exception ex )
				{
					MessageBox.Show( "An error occurred starting event logging: " + ex.Message, "AutoPoll", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1 );
				}
				
			}
			return enabled;
		}
		public static void Stop()
		{
			if( enabled )
			{
				// These lines are written before the listener is removed, so they still reach the
				// file.
				Trace.WriteLine( "Stopping event logging." );
				Trace.WriteLine( "" );
				try{ traceFile.Flush(); traceFile.Close(); }catch{}
				Trace.Listeners.Remove( traceFile );
				enabled = false;
			}
		}
	}
}
