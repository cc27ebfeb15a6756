using System;

using Garvevex.SCP;
using Garvevex.DeviceActions;
using Garvevex.SerialComm;

using System.Diagnostics;


namespace Garvevex.Satlink
{
	/// <summary>
	/// Class to exception-handling
	/// </summary>
	public class LogDownloadException : System.ApplicationException
	{
		public LogDownloadException() : base() {}
		public LogDownloadException(String message) : base(message) {}
		public LogDownloadException(String message, System.Exception inner) : base(message, inner) {}
	}

	/// <summary>
	/// Types of download options on the satlink
	/// </summary>
	public enum EDownloadSpans
	{
		SinceLast = 0,
		WholeLog,
		StartTimeToEndTime,
		StartTimeToEndLog,
		StartLogToEndTime
	}


	/// <summary>
	/// Downloads the log in two steps: it first agrees on a baud rate, then sends the time span and
	/// receives the file by YModem.
	/// </summary>
	public class LogDownload : Garvevex.DeviceActions.LogDownload
	{
		public string FileName;

		// new download specifications
		public EDownloadSpans Span;

		public bool LoginRequired;
		public string Password;

		protected SatlinkSCPPort port;


		public int FileSize 
		{ 
			get
			{
				return port.TotalYModemBytes;
			}
		}


		public override int CurrentPacket
		{
			get
			{
				return port.CurrentYModemPacket;
			}
		}


		public override void Cancel()
		{
			cancel = true;
			port.AbortYmodemXfer();
		}


		protected override void Download()
		{
			// if needed, input our password
			if (LoginRequired)
			{
				// The login result is ignored, so a refused password only shows up later as a
				// refused or failed download.
				Satlink.Login(Password, port);
            }

			// always part one is sending various things
			// which depend on the Span variable
			// part 1 - BAUD negotation and log span determination
			// send our request for Ymodem Up/Down
			Packet sendBaudNegotiation;
			Packet receiveBaudNegotiation;

			sendBaudNegotiation = new Packet(EOpcodes.SatlinkLogTransferModeSet);
			receiveBaudNegotiation = new Packet();

			// 115200 is requested on a direct serial port; IP and modem links request 9600.
			BaudRates downloadBaud = BaudRates.BPS115200;
			BaudRates previousBaud = port.Port.Settings.BaudRate;

			// use low BAUD for Snap IP
			if (port.Port.GetType() == typeof(Garvevex.SerialComm.SerialPortIP) ||
				port.Port.GetType() == typeof(Garvevex.SerialComm.Modem))
			{
				downloadBaud = BaudRates.BPS9600;
			}

			sendBaudNegotiation.AddUINT32((uint)downloadBaud);
			Trace.WriteLine("Requesting download baud of " + downloadBaud.ToString());	
			
			// send our baud negotiation packet
			if (port.Send(sendBaudNegotiation, receiveBaudNegotiation))
			{
				// Start ymodem download
				// start it at 38400 (empirical evidence)
				downloadBaud = BaudRates.BPS38400;
                if (receiveBaudNegotiation.GetData().Length > 0)
					downloadBaud = (BaudRates)receiveBaudNegotiation.GetINT32(0);

				Trace.WriteLine("Using download baud of " + downloadBaud.ToString());

				// Seven zero bytes are sent in place of a time to mean the start or end of the
				// log.
				byte[] emptyDateTimeArray = new byte[7];
				Packet sendDownloadRequest;
				sendDownloadRequest = new Packet(EOpcodes.SatlinkLogTransferStart);


				// send our download span
				// using either date/time or log spans
				// cannot send more than one

				// check for pre-1970 date which is how Platform specifies log start

				if (StartTime < new DateTime(1970, 01, 01, 0, 0, 0))
				{
					Trace.WriteLine("Adjusting Satlink start time to 1/1/70");
					StartTime = new DateTime(1970, 01, 01, 0, 0, 0);
				}

				if (EndTime < new DateTime(1970, 01, 01, 0, 0, 0))
				{
					Trace.WriteLine("Adjusting Satlink end time to 1/1/70");
					EndTime = new DateTime(1970, 01, 01, 0, 0, 0);
				}

				// WholeLog has no case, so only the opcode is sent, with no span fields; the final
				// flag is true only for SinceLast.
				switch (Span)
				{
					case EDownloadSpans.SinceLast:
						sendDownloadRequest.AddData(emptyDateTimeArray);
						sendDownloadRequest.AddData(emptyDateTimeArray);
						sendDownloadRequest.AddBool(true);
						break;
					case EDownloadSpans.StartTimeToEndTime:
						sendDownloadRequest.AddTime(StartTime);
						sendDownloadRequest.AddTime(EndTime);
						sendDownloadRequest.AddBool(false);
						break;
					case EDownloadSpans.StartTimeToEndLog:
						sendDownloadRequest.AddTime(StartTime);
						sendDownloadRequest.AddData(emptyDateTimeArray);
						sendDownloadRequest.AddBool(false);
						break;
					case EDownloadSpans.StartLogToEndTime:
						sendDownloadRequest.AddData(emptyDateTimeArray);
						sendDownloadRequest.AddTime(EndTime);
						sendDownloadRequest.AddBool(false);
						break;
				}

				// The same reply packet is reused; a non-empty reply whose first flag is false
				// means the device refused the download.
				if (port.Send(sendDownloadRequest, receiveBaudNegotiation)) 
				{
					if (receiveBaudNegotiation.GetData().Length > 0 && !receiveBaudNegotiation.GetBool(0))
						throw new LogDownloadException("Satlink refused download command.");

					// Start a YModem download
					port.OpenYModem(downloadBaud);
					if (!cancel && !port.ReceiveYModemFile(FileName)) 
					{
						error = true;
						status = port.GetYModemError();
					}
					// The previous baud rate is restored whether the transfer worked, failed or
					// was cancelled.
					port.CloseYModem(previousBaud);

					// A cancelled transfer returns without throwing, even though an error may have
					// been flagged.
					if (error && !cancel)
						throw new LogDownloadException("Error occurred during ymodem download.");

				} 
				else 
				{
					throw new LogDownloadException("Error occurred initiating ymodem download.");
				}				
			} 
			else 
			{
				throw new LogDownloadException("No response to baud negotiation");
			}
		}


		public LogDownload(SatlinkSCPPort Port)
		{
			this.FileName = "$temp_log.bin";
			Span = EDownloadSpans.SinceLast;
			this.StartTime = new DateTime(0);
			this.EndTime = new DateTime(0);
			LoginRequired = false;
			Password="";

			InitStateVars();

			port = Port;
		}

	}
}
