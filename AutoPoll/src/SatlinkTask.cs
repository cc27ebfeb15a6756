/*
 * Runs Satlink logger jobs over SCP: downloading and converting the log, syncing the clock, and
 * fetching or uploading setup files. Every operation follows the same path: pick the port object
 * for the current connection type, open the shared scpPort, start a library worker, then poll it
 * every 100 ms while copying its progress into status. After the worker finishes, the operation
 * records the outcome and closes the port. Cancellation is cooperative: cancelSignal is tested
 * without blocking, the worker is told to cancel, and the loop keeps waiting until it stops.
 * Outcomes are reported through the inherited status and error fields and through Trace.
 */
using System;
using System.Diagnostics;
using System.IO;
using Garvevex.SCP;
using Garvevex.Satlink;

namespace AutoPoll
{
	[Serializable]
	public class SatlinkTask : DeviceTask
	{
		/// <summary>
		/// Stored and exposed through Protocol, but every operation here runs over SCP whatever its
		/// value.
		/// </summary>
		protected EProtocols protocol;
		/// <summary>
		/// One SCP port object reused by all operations; its underlying Port is swapped on each
		/// call to match connection.
		/// </summary>
		protected internal SatlinkSCPPort scpPort;

		public SatlinkTask(ScheduleEntry schedEntry)
			: base(schedEntry)
		{
			// New tasks default to SCP, with separate date and time columns and "setup.txt" for
			// setup transfers.
			protocol = EProtocols.SCP;
			separateDateTime = true;

            localFile = "setup.txt";
            remoteFile = "setup.txt";

			scpPort = new SatlinkSCPPort();
			// The direct-connection port starts as the SCP port's own default port object.
			port = scpPort.Port;
			// IP and modem ports get Satlink-specific detailed settings.
			portIP.DetailedSettings = new SatlinkIPSettings();
			portModem.DetailedSettings = new SatlinkModemSettings();
		}

		#region Overrides

		public override EDeviceTypes DeviceType
		{
			get { return EDeviceTypes.Satlink; }
		}

		public override Enum Protocol
		{
			get { return protocol; }
			// Unboxing cast: assigning an enum value of any other type throws
			// InvalidCastException.
			set { protocol = (EProtocols)value; }
		}

		#endregion

		#region Protected Virtual Methods

		protected override void DownloadLog(DateTime dtScheduled)
		{
			DownloadLogUsingSCP(dtScheduled);
		}

		/// <summary>
		/// Downloads to a temporary .bin named after DownloadOutputFile, converts it to the
		/// scheduled output file, then deletes the .bin.
		/// </summary>
		protected void DownloadLogUsingSCP(DateTime dtScheduled)
		{
			// Direct uses port, TCPIP and Redirector share portIP, and Modem uses portModem; any
			// other value keeps whatever Port was last assigned.
			if (connection == EConnections.Direct)
				scpPort.Port = port;
			else if (connection == EConnections.TCPIP || connection == EConnections.Redirector)
				scpPort.Port = portIP;
			else if (connection == EConnections.Modem)
				scpPort.Port = portModem;

			status = "Connecting...";
			// A failed open is caught and turned into status and error, so the download steps
			// below are skipped.
			try
			{
				scpPort.Open();
			}
			catch (Exception e)
			{
				status = "Failed connecting: " + e.Message;
				error = true;
			}

			if (!error)
			{
				var logDownload = new LogDownload(scpPort);
				status = "Connected.";
				logDownload.FileName = DownloadOutputFile + ".bin";
				// WholeLog ignores the time window; every other download type fetches the span
				// from GetStartTime to GetEndTime for the scheduled time.
				logDownload.Span = dlType == EDownloadTypes.WholeLog ? EDownloadSpans.WholeLog : EDownloadSpans.StartTimeToEndTime;
				logDownload.StartTime = GetStartTime (dtScheduled);
				logDownload.EndTime = GetEndTime (dtScheduled);
                logDownload.LoginRequired = RequiresLogin;
                logDownload.Password = Password;
				logDownload.Start();

				while (logDownload.IsDownloading)
				{
					// A zero timeout makes this a non-blocking check of the cancel signal.
					if (cancelSignal.WaitOne(0, false))
					{
						status = "Cancelling...";
						logDownload.Cancel();
						//Don't return, poll 'til it quits
						while (logDownload.IsDownloading)
							System.Threading.Thread.Sleep(100);
					}
					else if (logDownload.FileSize == 0)
						System.Threading.Thread.Sleep(100);
					else
					{
						// Size is shown in kilobytes plus one, e.g. FileSize 2500 gives
						// 2500/1000+1 = 3, so the text ends "of 3k".
						status = string.Format("Downloading {0} of {1}k", logDownload.CurrentPacket, logDownload.FileSize / 1000 + 1);
						System.Threading.Thread.Sleep(100);
					}
				}

				// A downloader error marks the task failed but does not stop conversion of
				// whatever was written.
				if (logDownload.Error)
				{
					error = true;
					status = "Error: " + logDownload.Status;
					Trace.WriteLine(Name + ", downloader failed due to: " + logDownload.Status);
				}

				// Conversion is skipped when cancelled or when no .bin file exists; a partial file
				// left after an error is still converted.
				if (!cancelSignal.WaitOne(0, false) && File.Exists(logDownload.FileName))
				{
					if (error)
					{
						Trace.WriteLine(Name + ", attempting to convert partial download");
					}
					
					var logConvert = new LogConvert();
					logConvert.InputFileName = logDownload.FileName;
					// The converted output goes to the file GetOutputFileName derives from the
					// scheduled time.
					logConvert.OutputFileName = GetOutputFileName(dtScheduled);
					logConvert.SeparateDateTime = separateDateTime;
					logConvert.Start();

					while (logConvert.IsConverting)
					{
						// Progress text is shown only once the converter reports a line total.
						if (logConvert.TotalLogLines == 0)
							System.Threading.Thread.Sleep(100);
						else
						{
							status = string.Format("Converting {0} of {1}", logConvert.CurrentLogLine, logConvert.TotalLogLines);
							System.Threading.Thread.Sleep(100);
						}
					}

					if (logConvert.Error)
					{
						error = true;
						status = logConvert.ErrorDescription;
						Trace.WriteLine(Name + ", converted failed due to: " + logConvert.ErrorDescription);
					}
				}

				// Status becomes OK only if connecting, downloading and converting all left error
				// unset.
				if (!error)
					status = "OK";

				// The port is closed before the temporary .bin is removed; a failed delete is only
				// traced and leaves error unchanged.
				scpPort.Close();

                if (File.Exists(logDownload.FileName))
                {
                    try { File.Delete(logDownload.FileName); }
                    catch { Trace.WriteLine(Name + ": Failed deleting temp file."); }
                }
			}

			// The outcome is traced; on failure the last status is written indented beneath it.
			if (!error)
				Trace.WriteLine(Name + ": Ending successful download attempt.");
			else
			{
				Trace.WriteLine(Name + ": Ending FAILED download attempt. Status...");
				Trace.Indent();
				Trace.Write(status + "\r\n");
				Trace.Unindent();
			}
		}

		protected override void SyncTime(DateTime dtScheduled)
		{
			SyncTimeUsingSCP(dtScheduled);
		}

		protected void SyncTimeUsingSCP(DateTime dtScheduled)
		{
			if (connection == EConnections.Direct)
				scpPort.Port = port;
			else if (connection == EConnections.TCPIP || connection == EConnections.Redirector)
				scpPort.Port = portIP;
			else if (connection == EConnections.Modem)
				scpPort.Port = portModem;

			status = "Connecting...";
			try
			{
				scpPort.Open();
			}
			catch (Exception e)
			{
				status = "Failed connecting: " + e.Message;
				error = true;
			}

			if (!error)
			{
				var tsync = new TimeSync(scpPort);
				status = "Connected.";
				// localTimeOffset is in minutes, e.g. 60 becomes a one-hour TimeSpan given to the
				// sync worker.
				tsync.LocalTimeOffset = new TimeSpan(0, localTimeOffset, 0);
				tsync.Start();

				while (tsync.IsSyncing)
				{
					if (cancelSignal.WaitOne(0, false))
					{
						status = "Cancelling...";
						tsync.Cancel();
						//Don't return, poll 'til it quits
						while (tsync.IsSyncing)
							System.Threading.Thread.Sleep(100);
					}
					else
					{
						// While running, status mirrors the worker's own status text.
						status = tsync.Status;
						System.Threading.Thread.Sleep(100);
					}
				}

				if (tsync.Error)
				{
					error = true;
					status = tsync.Status;
					Trace.WriteLine(Name + ": Ending FAILED sync attempt. Status...");
					Trace.Indent();
					Trace.Write(status + "\r\n");
					Trace.Unindent();
				}
				else
				{
					status = "OK";
					Trace.WriteLine(Name + ": Ending successful sync attempt.");
				}

				// Only reached when the port opened; a failed open leaves nothing to close.
				scpPort.Close();
			}
		}

		public override void GetSetup()
		{
			GetSetupUsingSCP();
		}

		void GetSetupUsingSCP()
		{
			if (connection == EConnections.Direct)
				scpPort.Port = port;
			else if (connection == EConnections.TCPIP || connection == EConnections.Redirector)
				scpPort.Port = portIP;
			else if (connection == EConnections.Modem)
				scpPort.Port = portModem;

			status = "Connecting...";
			try
			{
				scpPort.Open();
			}
			catch (Exception e)
			{
				status = "Failed connecting: " + e.Message;
				error = true;
			}

			if (!error)
			{
				var getter = new SetupGet(scpPort);

				status = "Connected.";
				// The setup exchange uses localFile, which the constructor sets to "setup.txt".
				getter.LocalFile = localFile;
				getter.Start();

				while (getter.IsGetting)
				{
					if (cancelSignal.WaitOne(0, false))
					{
						status = "Cancelling...";
						getter.Cancel();
						//Don't return, poll 'til it quits
						while (getter.IsGetting)
							System.Threading.Thread.Sleep(100);
					}
					else
					{
						status = getter.Status;
						System.Threading.Thread.Sleep(100);
					}
				}

				if (getter.Error)
				{
					error = true;
					status = getter.Status;
					Trace.WriteLine(Name + ": Ending FAILED setup get attempt. Status...");
					Trace.Indent();
					Trace.Write(status + "\r\n");
					Trace.Unindent();
				}
				else
				{
					status = "OK";
					Trace.WriteLine(Name + ": Ending successful setup get attempt.");
				}

				scpPort.Close();
			}
		}

		public override void SendSetup()
		{
			SendSetupUsingSCP();
		}

		/// <summary>
		/// This uploads localFile to the logger.
		/// </summary>
		void SendSetupUsingSCP()
		{
			if (connection == EConnections.Direct)
				scpPort.Port = port;
			else if (connection == EConnections.TCPIP || connection == EConnections.Redirector)
				scpPort.Port = portIP;
			else if (connection == EConnections.Modem)
				scpPort.Port = portModem;

			status = "Connecting...";
			try
			{
				scpPort.Open();
			}
			catch (Exception e)
			{
				status = "Failed connecting: " + e.Message;
				error = true;
			}

			if (!error)
			{
				var upload = new SetupSend(scpPort);

				status = "Connected.";
				upload.LocalFile = localFile;
				upload.Start();

				while (upload.IsSending)
				{
					if (cancelSignal.WaitOne(0, false))
					{
						status = "Cancelling...";
						upload.Cancel();
						//Don't return, poll 'til it quits
						while (upload.IsSending)
							System.Threading.Thread.Sleep(100);
					}
					else
					{
						status = upload.Status;
						System.Threading.Thread.Sleep(100);
					}
				}

				if (upload.Error)
				{
					error = true;
					status = upload.Status;
					Trace.WriteLine(Name + ": Ending FAILED setup send attempt. Status...");
					Trace.Indent();
					Trace.Write(status + "\r\n");
					Trace.Unindent();
				}
				else
				{
					status = "OK";
					Trace.WriteLine(Name + ": Ending successful setup send attempt.");
				}

				// Closes the port whether the upload succeeded, failed or was cancelled.
				scpPort.Close();
			}
		}

		#endregion //Protected Virtual Methods
	}
}
