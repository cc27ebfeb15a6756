namespace AutoPoll
{
	using System;
	using System.Collections;
	using System.Drawing;
	using System.Windows.Forms;
	using System.Diagnostics;
	using System.IO;
	using System.Threading;
	using System.Xml.Serialization;

	using Garvevex;
	using Garvevex.SDR;
	using Garvevex.SerialComm;
	using Garvevex.SCP;
	using Garvevex.Modbus;

 	/// <summary>
	/// Class to handle SDR tasks.
	/// </summary>
	[Serializable]
	public class SDRTask: DeviceTask
	{
		protected Garvevex.SDR.EProtocols protocol;
		protected EDownloadFormats dlFormat;
		protected int rightDigits;
		protected EDownloadContents content;
		protected bool dualSensorEnabled;
		protected internal SDRSCPPort scpPort;
		protected internal SerialMaster mbMaster;

		#region Properties

		public override EDeviceTypes DeviceType
		{
			get { return EDeviceTypes.SDR; }
		}

		public override Enum Protocol
		{
			get { return protocol; }
			set { protocol = (Garvevex.SDR.EProtocols)value; }
		}

		public EDownloadFormats DownloadFormat
		{
			get { return dlFormat; }
			set { dlFormat = value; }
		}

		public int RightDigits
		{
			get { return rightDigits; }
			set { rightDigits = value; }
		}

		public EDownloadContents Content
		{
			get { return content; }
			set { content = value; }
		}

		public bool DualSensorEnabled
		{
			get { return dualSensorEnabled; }
			set { dualSensorEnabled = value; }
		}

		#endregion

		/// <summary>
		/// Core logic used to handle downloads. Uses SCP or Modbus.
		/// </summary>
		/// <param name="dtScheduled">DateTime set by the scheduler to indicate scheduled start of task.</param>
		/// <remarks>If a cancel signal is indicated, a partial or blank file should still be created.</remarks>
		#region Download related methods

		protected override void DownloadLog(DateTime dtScheduled)
		{
			// Only SCP and Modbus are handled; any other protocol value throws.
			if (protocol == Garvevex.SDR.EProtocols.SCP)
			{
				DownloadLogUsingSCP(dtScheduled);
				return;
			}
		
			if (protocol == Garvevex.SDR.EProtocols.Modbus)
			{
				DownloadLogUsingModbus(dtScheduled);
				return;
			}
		
			throw new NotImplementedException("SDR does not support the " + protocol.ToString() + " protocol");
		}
		
		protected void DownloadLogUsingSCP(DateTime dtScheduled)
		{
			// Point the scpPort at the desired port/connection
			if (connection == EConnections.Direct)
			{
				scpPort.Port = port;
			}
			else if ((connection == EConnections.TCPIP) || (connection == EConnections.Redirector))
			{
				scpPort.Port = portIP;
			}
			else if (connection == EConnections.Modem)
			{
				scpPort.Port = portModem;
			}
		
			status = "Connecting...";
			try
			{
				scpPort.Open();
			}
			catch (Exception ex)
			{
				status = "Failed connecting: " + ex.Message;
				error = true;
			}
		
			if (!error)
			{
				Garvevex.SDR.LogDownload download = new Garvevex.SDR.LogDownload(scpPort);
		
				status = "Connected.";
				// The raw download goes to a temporary ".bin" file next to the output name. It is
				// converted to text below and deleted afterwards.
				download.FileName = this.DownloadOutputFile + ".bin";
				download.RealDownload = false;
				if (this.dlType == EDownloadTypes.WholeLog)
					download.Span = EDownloadSpans.WholeLog;
				else
					download.Span = EDownloadSpans.StartTimeToEndTime;
				download.StartTime = this.GetStartTime(dtScheduled);
				download.EndTime = this.GetEndTime(dtScheduled);
				download.Start();
		
				// The loop polls every 100 ms. On cancel it waits for the transfer to stop before
				// leaving, so the port is never closed under a running transfer.
				while (download.IsDownloading)
				{
					if (this.cancelSignal.WaitOne(0, false))
					{
						this.status = "Cancelling...";
						download.Cancel();
						while (download.IsDownloading)
						{
							Thread.Sleep(100);
						}
					}
					else
					{
						// FileSize stays 0 until the transfer reports a size, so progress is shown
						// only after that.
						if (download.FileSize == 0)
							Thread.Sleep(100);
						else
						{
							// The total is given in thousands of bytes, rounded up by adding one.
							// For example, a FileSize of 2500 shows "of 3k".
							status = string.Format("Downloading {0} of {1}k", download.CurrentPacket, download.FileSize/1000 + 1);
							Thread.Sleep(100);
						}
					}
				}
		
				if (download.Error)
				{
					error = true;
					status = "Error: " + download.Status;
					Trace.WriteLine(Name + ", downloader failed due to: " + download.Status);
				}
		    
				// A cancelled download is not converted. The temp file is still deleted below.
				if (!cancelSignal.WaitOne(0, false))
				{
					if (File.Exists(download.FileName))
					{
						// Don't give up if the base64 download reported an error because we MIGHT have a partial download which is "good"
						if (error)
						{
							Trace.WriteLine(Name + ", attempting to convert partial download");
						}
		
		                LogConvert converter = new Garvevex.SDR.LogConvert();
		                converter.DeviceType = Garvevex.SDR.EDeviceTypes.SDR;
		                // Derived task types share this download path and pick their converter
		                // device type by runtime type.
		                if (this is WaterMonitorTask)
		                    converter.DeviceType = Garvevex.SDR.EDeviceTypes.WaterMonitor;
		                else if (this is DitchMasterTask)
		                    converter.DeviceType = Garvevex.SDR.EDeviceTypes.DitchMaster;

						converter.InputFileName = download.FileName;
						converter.RightDigits = this.rightDigits;
						converter.SecondarySensorEnable = this.dualSensorEnabled;
						converter.ExportToCSV = true;
						converter.OutputFileName = this.GetOutputFileName(dtScheduled);
						// Converted lines are appended to the output file rather than replacing
						// it.
						converter.Append = true;
						converter.Content = this.content;
		                converter.Format = (dlFormat == EDownloadFormats.Group ? EExportFormats.Group : EExportFormats.Flat);
						converter.SeparateDateTime = this.separateDateTime;
		                converter.ConvertToLogEntryCollection = false;
						converter.Start();
		
						while (converter.IsConverting)
						{
							if (converter.TotalLogLines == 0)
								Thread.Sleep(100);
							else
							{
								status = string.Format("Converting {0} of {1}", converter.CurrentLogLine, converter.TotalLogLines);
								Thread.Sleep(100);
							}
						}
		
						if (converter.Error)
						{
							error = true;
							status = converter.ErrorDescription;
							Trace.WriteLine(Name + ", converter failed due to: " + converter.ErrorDescription);
						}

					}
				}
		
				if (!error)
				{
					status = "OK";
				}
		
				// The port is closed only when Open succeeded. After a failed Open it is left as
				// it is.
				scpPort.Close();
		
				// Kill the temp file.
				if (File.Exists(download.FileName))
				{
					try
					{
						File.Delete(download.FileName);
					}
					catch
					{
						Trace.WriteLine(Name + ": Failed deleting temp file.");
					}
				}
			}
		        
			if (!error)
			{
				Trace.WriteLine(Name + ": Ending successful download attempt.");
			}
			else
			{
				Trace.WriteLine(Name + ": Ending FAILED download attempt. Status...");
				Trace.Indent();
				Trace.Write(status + "\r\n");
				Trace.Unindent();
			}
		}
		
		private void DownloadLogUsingModbus(DateTime dtScheduled)
		{
			// Point the mb port at the desired port/connection
			if (connection == EConnections.Direct)
			{
				mbMaster.Port = port;
			}
			else if ((connection == EConnections.TCPIP) || (connection == EConnections.Redirector))
			{
				mbMaster.Port = portIP;
			}
			else if (connection == EConnections.Modem)
			{
				mbMaster.Port = portModem;
			}
		
			status = "Connecting...";
			try
			{
				mbMaster.Open();
			}
			catch (Exception ex)
			{
				status = "Failed connecting: " + ex.Message;
				error = true;
			}
			if (!error)
			{
				// Create the downloader and kick 'er off...
				Garvevex.Modbus.LogDownload download = new Garvevex.Modbus.LogDownload(mbMaster);
				
				status = "Connected.";
		
				// Anything other than Events or Both, including Data, downloads the
				// "data" log.
				if (content == EDownloadContents.Events)
				{
					download.LogFile = "events";
				}
				else if (content == EDownloadContents.Both)
				{
					download.LogFile = "all";
				}
				else
				{
					download.LogFile = "data";
				}
		
				download.StartTime = this.GetStartTime(dtScheduled);
				download.EndTime = this.GetEndTime(dtScheduled);
				// The Modbus downloader writes the output file itself, so no separate conversion
				// step is needed.
				download.OutputFile = this.GetOutputFileName(dtScheduled);
				download.SeparateDateTime = this.SeparateDateTime;
		
				download.Start();
		
				while (download.IsDownloading)
				{
					if (cancelSignal.WaitOne(0, false))
					{
						status = "Cancelling...";
						download.Cancel();
						while (download.IsDownloading)
						{
							Thread.Sleep(100);
						}
					}
					else
					{
						status = download.Status;
						Thread.Sleep(100);
					}
				}
		
				if (download.Error)
				{
					error = true;
					status = download.Status;
					Trace.WriteLine(Name + ": Ending FAILED download attempt. Status...");
					Trace.Indent();
					Trace.Write(status + "\r\n");
					Trace.Unindent();
				}
				else
				{
					status = "OK";
					Trace.WriteLine(Name + ": Ending successful download attempt.");
				}
				mbMaster.Close();
			}
		}

		#endregion

		/// <summary>
		/// Core logic used to handle a format-specific time sync.
		/// </summary>
		/// <param name="dtScheduled">DateTime set by the scheduler to indicate scheduled start of task.</param>
		/// <remarks>The dtScheduled parameter should be unused for the time being. Use no additional notes.</remarks>
		
		#region Format-specific time sync methods
		
		protected override void SyncTime(DateTime dtScheduled)
		{
			if (protocol == Garvevex.SDR.EProtocols.Modbus)
			{ 
				SyncTimeUsingModbus(dtScheduled);
			}
			else if (protocol == Garvevex.SDR.EProtocols.SCP)
			{
				SyncTimeUsingSCP(dtScheduled);
			}
			else
			{
				throw new NotImplementedException("SDR does not support time sync using " + protocol.ToString() + " protocol");
			}
		} // SyncTime(dtScheduled)

		protected void SyncTimeUsingSCP(DateTime dtScheduled)
		{
			// Point the scpPort at the desired port/connection
			if (connection == EConnections.Direct)
			{
				scpPort.Port = port;
			}
			else if ((connection == EConnections.TCPIP) || (connection == EConnections.Redirector))
			{
				scpPort.Port = portIP;
			}
			else if (connection == EConnections.Modem)
			{
				scpPort.Port = portModem;
			}
		
			status = "Connecting...";
			try
			{
				scpPort.Open();
			}
			catch (Exception ex)
			{
				status = "Failed connecting: " + ex.Message;
				error = true;
			}

			if (!error)
			{
				Garvevex.SDR.TimeSync sync = new Garvevex.SDR.TimeSync(scpPort);
		
				status = "Connected.";
				// localTimeOffset is in minutes. For example, a value of -60 gives an offset of -1
				// hour.
				sync.LocalTimeOffset = new TimeSpan(0, this.localTimeOffset, 0);
				sync.Start();
		
				while (sync.IsSyncing)
				{
					if (cancelSignal.WaitOne(0, false))
					{
						status = "Cancelling...";
						sync.Cancel();
						while (sync.IsSyncing)
						{
							Thread.Sleep(100);
						}
					}
					else
					{
						status = sync.Status;
						Thread.Sleep(100);
					}
				}
		
				if (sync.Error)
				{
					error = true;
					status = sync.Status;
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
				scpPort.Close();
			}
		}
		
		protected void SyncTimeUsingModbus(DateTime dtScheduled)
		{
			// Point the mb port at the desired port/connection
			if (connection == EConnections.Direct)
			{
				mbMaster.Port = port;
			}
			else if ((connection == EConnections.TCPIP) || (connection == EConnections.Redirector))
			{
				mbMaster.Port = portIP;
			}
			else if (connection == EConnections.Modem)
			{
				mbMaster.Port = portModem;
			}
		
			status = "Connecting...";
			try
			{
				mbMaster.Open();
			}
			catch (Exception ex)
			{
				status = "Failed connecting: " + ex.Message;
				error = true;
			}
			if (!error)
			{
				// Create the sync and kick 'er off...
				Garvevex.Modbus.TimeSync sync = new Garvevex.Modbus.TimeSync(mbMaster);
				
				status = "Connected.";
				sync.LocalTimeOffset = new TimeSpan(0, this.localTimeOffset, 0);
				sync.Start();
		
				while (sync.IsSyncing)
				{
					if (cancelSignal.WaitOne(0, false))
					{
						status = "Cancelling...";
						sync.Cancel();
						while (sync.IsSyncing)
						{
							Thread.Sleep(100);
						}
					}
					else
					{
						status = sync.Status;
						Thread.Sleep(100);
					}
				}
		
				if (sync.Error)
				{
					error = true;
					status = sync.Status;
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
				mbMaster.Close();
			}
		}
		
		#endregion

		/// <summary>
		/// Core logic used to handle a format-specific setup get.
		/// </summary>
		#region Format-specific setup get methods
		
		public override void GetSetup()
		{
			if (protocol == Garvevex.SDR.EProtocols.Modbus)
			{ 
				GetSetupUsingModbus();
			}
			else if (protocol == Garvevex.SDR.EProtocols.SCP)
			{
				GetSetupUsingSCP();
			}
			else
			{
				throw new NotImplementedException("SDR does not support setup get using " + protocol.ToString() + " protocol");
			}
		} // GetSetup()

		private void GetSetupUsingSCP()
		{
			// Point the scpPort at the desired port/connection
			if (connection == EConnections.Direct)
			{
				scpPort.Port = port;
			}
			else if ((connection == EConnections.TCPIP) || (connection == EConnections.Redirector))
			{
				scpPort.Port = portIP;
			}
			else if (connection == EConnections.Modem)
			{
				scpPort.Port = portModem;
			}
		
			status = "Connecting...";
			try
			{
				scpPort.Open();
			}
			catch (Exception ex)
			{
				status = "Failed connecting: " + ex.Message;
				error = true;
			}

			if (!error)
			{
				Garvevex.SDR.SetupGet download = new Garvevex.SDR.SetupGet(scpPort);
		
				status = "Connected.";
				download.LocalFile = localFile;
				download.Start();
		
				while (download.IsGetting)
				{
					if (cancelSignal.WaitOne(0, false))
					{
						status = "Cancelling...";
						download.Cancel();
						while (download.IsGetting)
						{
							Thread.Sleep(100);
						}
					}
					else
					{
						status = download.Status;
						Thread.Sleep(100);
					}
				}
		
				if (download.Error)
				{
					error = true;
					status = download.Status;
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

		private void GetSetupUsingModbus()
		{
			// Point the mb port at the desired port/connection
			if (connection == EConnections.Direct)
			{
				mbMaster.Port = port;
			}
			else if ((connection == EConnections.TCPIP) || (connection == EConnections.Redirector))
			{
				mbMaster.Port = portIP;
			}
			else if (connection == EConnections.Modem)
			{
				mbMaster.Port = portModem;
			}
		
			status = "Connecting...";
			try
			{
				mbMaster.Open();
			}
			catch (Exception ex)
			{
				status = "Failed connecting: " + ex.Message;
				error = true;
			}
			if (!error)
			{
				// Create the downloader and kick 'er off...
				Garvevex.Modbus.FileGet download = new Garvevex.Modbus.FileGet(mbMaster);
				
				status = "Connected.";
				// Files are transferred in 256-byte packets. SendSetupUsingModbus uses the same
				// size.
				download.DataBytesPerPacket = 256;
		
				download.LocalFile = localFile;
				download.RemoteFile = remoteFile;
		
				download.Start();
		
				while (download.IsGetting)
				{
					if (cancelSignal.WaitOne(0, false))
					{
						status = "Cancelling...";
						download.Cancel();
						while (download.IsGetting)
						{
							Thread.Sleep(100);
						}
					}
					else
					{
						status = download.Status;
						Thread.Sleep(100);
					}
				}
		
				if (download.Error)
				{
					error = true;
					status = download.Status;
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
				mbMaster.Close();
			}
		}
		
		#endregion

		/// <summary>
		/// Core logic used to handle a format-specific setup put.
		/// </summary>
		#region Format-specific setup put methods
		
		public override void SendSetup()
		{
			if (protocol == Garvevex.SDR.EProtocols.Modbus)
			{ 
				SendSetupUsingModbus();
			}
			else if (protocol == Garvevex.SDR.EProtocols.SCP)
			{
				SendSetupUsingSCP();
			}
			else
			{
				throw new NotImplementedException("SDR does not support setup send using " + protocol.ToString() + " protocol");
			}
		} // SendSetup()

		private void SendSetupUsingSCP()
		{
			// Point the scpPort at the desired port/connection
			if (connection == EConnections.Direct)
			{
				scpPort.Port = port;
			}
			else if ((connection == EConnections.TCPIP) || (connection == EConnections.Redirector))
			{
				scpPort.Port = portIP;
			}
			else if (connection == EConnections.Modem)
			{
				scpPort.Port = portModem;
			}
		
			status = "Connecting...";
			try
			{
				scpPort.Open();
			}
			catch (Exception ex)
			{
				status = "Failed connecting: " + ex.Message;
				error = true;
			}

			if (!error)
			{
				Garvevex.SDR.SetupSend upload = new Garvevex.SDR.SetupSend(scpPort);
		
				status = "Connected.";
				upload.LocalFile = localFile;
				upload.Start();
		
				while (upload.IsSending)
				{
					if (cancelSignal.WaitOne(0, false))
					{
						status = "Cancelling...";
						upload.Cancel();
						while (upload.IsSending)
						{
							Thread.Sleep(100);
						}
					}
					else
					{
						status = upload.Status;
						Thread.Sleep(100);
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
				scpPort.Close();
			}
		}
		
		private void SendSetupUsingModbus()
		{
			// Point the mb port at the desired port/connection
			if (connection == EConnections.Direct)
			{
				mbMaster.Port = port;
			}
			else if ((connection == EConnections.TCPIP) || (connection == EConnections.Redirector))
			{
				mbMaster.Port = portIP;
			}
			else if (connection == EConnections.Modem)
			{
				mbMaster.Port = portModem;
			}
		
			status = "Connecting...";
			try
			{
				mbMaster.Open();
			}
			catch (Exception ex)
			{
				status = "Failed connecting: " + ex.Message;
				error = true;
			}
			if (!error)
			{
				Garvevex.Modbus.FileSend upload = new Garvevex.Modbus.FileSend(mbMaster);
				
				status = "Connected.";
				upload.RemoteFile = remoteFile;
				upload.LocalFile = localFile;

                upload.DataBytesPerPacket = 256;

				upload.Start();
		
				while (upload.IsSending)
				{
					if (cancelSignal.WaitOne(0, false))
					{
						status = "Cancelling...";
						upload.Cancel();
						while (upload.IsSending)
						{
							Thread.Sleep(100);
						}
					}
					else
					{
						status = upload.Status;
						Thread.Sleep(100);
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
				mbMaster.Close();
			}
		}
		
		#endregion

		/// <summary>
		/// Methods to load/save a legacy setup file (SDRPoll Version 1) from/to a contextList
		/// </summary>
		#region Load/SaveLegacy methods

		public new static void LoadSDRPollSetupFile(ArrayList contextList, int setupVersion, Stream stream)
		{
			Trace.WriteLine("Loading an SDRPoll setup file.");
			
			// Get a filestream ready to rock and roll
			BinaryReader r = new BinaryReader(stream);
			// Records are read back to back until the stream ends or a record fails to load. The
			// reader is closed at the end, and that also closes the stream passed in.
			bool loadInProgress = true;
			
			// Begin reading the settings
			while ((loadInProgress) && (stream.Position < stream.Length))
			{
				ESDRPortTypes portType = ESDRPortTypes.TCPIP;
				if (setupVersion < 3)
				{
					// Before version 3 no port type is stored. The stored port is peeked (it sits
					// after the name) and the stream is rewound, so the record is still read from
					// its start. A stored value below 9 marks a direct serial link; anything else
					// is treated as TCP/IP.
					long pos = stream.Position;
					r.ReadString();                  // unused-name
					int port = r.ReadInt32();
					if (port < 9)
						portType = ESDRPortTypes.DIRECT;
					stream.Position = pos;
				}
				else
					portType = (ESDRPortTypes)r.ReadInt32();

				// Create a new schedule entry and the associated SDRTask
				ScheduleEntry sched = new ScheduleEntry();
				SDRTask task = new SDRTask(sched);

				// and now for a really ugly hack...
				// version 2 and greater are SDRPoll 5.2.5.5 or higher and include the ability
				// to also handle Water Monitor and DM-RTU units on the same setup. New tasks
				// of type WM or DM can be imported. To do that (gracefully), we'll need to
				// peek ahead in the stream and grab pieces (ouch!) so we can decide which
				// class of task to create. This is the easiest solution for a quick fix
				// from the support group. Later maybe we'll do it in a more elegant way.
				if (setupVersion >= 2)
				{
					// save record start position
					long recordStart = stream.Position;

					// read stuff we don't need to get to DMParmsMask
					// note that this won't work for prior versions
					// so you can't save old setups after importing WM or DM saves
					string dummy = r.ReadString();
					// Version 2+ records are peeked to find which task class to build: skip the
					// fields that precede the mask, read the mask, then rewind to the record start
					// so LoadSDRPollSetup reads the whole record again from its first field. This
					// field sequence must stay in step with LoadSDRPollSetup's read order, or the
					// mask is read from the wrong offset.
					int dummy2 = r.ReadInt32();
					dummy = r.ReadString();
					dummy2 = r.ReadInt32();
					bool dummyFlag = r.ReadBoolean();
					long dummyL = r.ReadInt64();
					dummyL = r.ReadInt64();
					dummy2 = r.ReadInt32();
					dummy2 = r.ReadInt32();
					dummyL = r.ReadInt64();
					dummy = r.ReadString();
					dummy2 = r.ReadInt32();
					dummy2 = r.ReadInt32();

					// get dmParmsMask
					int dmParmsMask = r.ReadInt32();

					// reset for actual restore
					stream.Position = recordStart;

					// if one of these, convert downloader type
					if (dmParmsMask == 1)
					{
						task = new WaterMonitorTask(sched);
					}
					else if (dmParmsMask == 2)
					{
						task = new DitchMasterTask(sched);
					}
				}


				// Finish up with the new task, and let it load its data
				sched.Task = task;
				// The port type fixes both link and protocol: TCPIP uses SCP over the network,
				// MODBUS uses Modbus on a direct port, and DIRECT uses SCP on a direct port.
				if (portType == ESDRPortTypes.TCPIP)
				{
					task.Connection = EConnections.TCPIP;
					task.Protocol = Garvevex.SDR.EProtocols.SCP;
				}
				else if (portType == ESDRPortTypes.MODBUS)
				{
					task.Connection = EConnections.Direct;
					task.Protocol = Garvevex.SDR.EProtocols.Modbus;
				}
				else
				{
					task.Connection = EConnections.Direct;
					task.Protocol = Garvevex.SDR.EProtocols.SCP;
				}
				// A false return stops the import, and the half-built entry for that record is not
				// added to contextList.
				if (task.LoadSDRPollSetup(sched, r, setupVersion))
				{
					ContextEntry context = new ContextEntry();
					context.sched = sched;
					contextList.Add(context);
				}
				else
				{
					loadInProgress = false;
				}
			}		
			
			// We're out of the loop, and in all likelihood, out of data...
			r.Close();
		}

		/// <summary>
		/// Reads one record into sched and this task. It returns false when the stream is already
		/// exhausted or ends midway, and the caller then stops reading.
		/// </summary>
		protected bool LoadSDRPollSetup(ScheduleEntry sched, BinaryReader r, int setupVersion)
		{
			// Have to abort if there really isn't any data left to read...
			if (r.BaseStream.Position == r.BaseStream.Length)
				return(false);

			try
			{
				sched.Name = r.ReadString();
				// in this version the port is stored 0 based - e.g. the actual
				// port is one more than this value. In the 3.x files we'll store
				// the "real" port name (COMM4 for example).
				int tmpPort = r.ReadInt32();
				// The stored value is zero based, so a stored 3 becomes "COM4".
				port.PortName = "COM" + (tmpPort + 1).ToString();
				portIP.IPAddress = r.ReadString();
				portIP.IPPort = r.ReadInt32();
				sched.Enabled = r.ReadBoolean();
				sched.Time = new TimeSpan(r.ReadInt64());
				sched.Interval = new TimeSpan(r.ReadInt64());
				// Older files count total attempts, while schedules count repeats after the first
				// try, so a stored 3 becomes 2 retries. A stored 0 gives 0.
				sched.Retries = Math.Max(0, r.ReadInt32()-1);  // upgrade to SDRPoll 5.2.5.5 retry semantics - retries are repeats after initial attempt

				Action = (int)EDeviceActions.DownloadLog;
				DownloadType = (EDownloadTypes)r.ReadInt32();
				// The span is stored in ticks, so the raw Int64 goes straight into the TimeSpan
				// constructor without any unit scaling.
				DownloadSpan = new TimeSpan(r.ReadInt64());        // Importantly, in SDRPoll's setup file this is in ticks
				DownloadOutputFile = r.ReadString();
				DownloadFormat = (EDownloadFormats)r.ReadInt32();
				RightDigits = r.ReadInt32();

				// we removed SEE elapsed time, now read what we want to keep
				if (setupVersion >= 2)
				{
					// This value is read only to step past it. Only the offset that follows it is
					// kept.
					int dummy = r.ReadInt32();
					LocalTimeOffset = r.ReadInt32();
				}

				// this part added in future version 3.x setups
				if (setupVersion >= 3 && (Garvevex.SDR.EProtocols)Protocol == Garvevex.SDR.EProtocols.Modbus)
				{
					// get the modbus specific settings
					mbMaster.DeviceID = r.ReadInt32();
					// This name replaces the "COMn" built from the zero-based index above.
					string portName = r.ReadString();

					// handle damage from previous releases that got : stored in the rcl file
  			        if (portName.Length > 1 && portName[portName.Length-1] == ':')
				       portName = portName.Remove(portName.Length-1,1);
					port.PortName = portName;
					port.Settings.BaudRate = (BaudRates)r.ReadInt32();
					port.Settings.Parity = (Parity)r.ReadInt32();

					mbMaster.Protocol = (Garvevex.Modbus.EProtocols)r.ReadInt32();
					mbMaster.RTSPreTxDelayMS = r.ReadInt32();
					mbMaster.RTSPostTxDelayMS = r.ReadInt32();
					mbMaster.WaitForCTS = r.ReadBoolean();
					mbMaster.WaitForDSR = r.ReadBoolean();
					mbMaster.TimeoutMS = r.ReadInt32();
				}
			}
			catch (EndOfStreamException)
			{
				// Just quietly abort...
				Trace.WriteLine(Name + ": Unexpected end of file while loading setup.");
				return(false);
			}
			
			return(true);
		}
		
		/// <summary>
		/// The numeric values match the port type written in version 3+ setup files, so the members
		/// must not be reordered.
		/// </summary>
		protected enum ESDRPortTypes
		{
			DIRECT,
			TCPIP,
			MODBUS
		}

	    #endregion

		/// <summary>
		/// Constructors
		/// </summary>
		/// <param name="schedEntry"></param>
		#region Constructors

		public SDRTask(ScheduleEntry schedEntry) : base(schedEntry) // Call the base class constructor first
		{
			// Set up defaults to match the old core
			protocol = Garvevex.SDR.EProtocols.SCP;
			dlFormat = EDownloadFormats.Flat;
			rightDigits = 2;
			content = EDownloadContents.Data;
			dualSensorEnabled = false;
			separateDateTime = true;
			localFile = "setup.txt";
			remoteFile = "setup.txt";
						
			// Hook up the compound communications for SDR...
			scpPort = new SDRSCPPort();
			// port is the SCP port's own serial port object, so settings loaded into port also
			// apply to SCP direct connections.
			port = scpPort.Port;
			mbMaster = new SerialMaster();

			// The shared IP and modem connections get settings objects specific to this device
			// type.
			portIP.DetailedSettings = new SDRIPSettings();
			portModem.DetailedSettings = new SDRModemSettings();
		} // SDRTask(schedEntry)

		#endregion
	}
}
