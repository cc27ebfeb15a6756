/*
 * Downloads the SDR log over the serial port. Download builds a begin-log-download packet holding
 * the requested span, the local baud rate and the RealDownload flag, and sends it. It then takes
 * the baud rate from the reply, switches the port into YModem at that rate, receives the file into
 * FileName, and restores the earlier rate. Cancel and the FileSize and CurrentPacket properties
 * work through the same port while a download runs. Failures are raised as LogDownloadException
 * unless the download was cancelled.
 */
using System;
using System.Diagnostics;
using Garvevex.DeviceActions;
using Garvevex.SCP;

namespace Garvevex.SDR
{
    public class LogDownloadException : ApplicationException
    {
        public LogDownloadException() : base()
        {
        }

        public LogDownloadException(string message) : base(message)
        {
        }

        public LogDownloadException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// This class is derived from Garvevex.DeviceActions.LogDownload.
    /// It's purpose it to encapsulate the SDR-specific features.
    /// </summary>
    public class LogDownload : Garvevex.DeviceActions.LogDownload
    {
        public string FileName;
        public EDownloadSpans Span;
        public bool RealDownload;

        protected SDRSCPPort port;

        /// <summary>
        /// Total byte count of the current YModem transfer, as tracked by the port.
        /// </summary>
        public int FileSize
        {
            get { return port.TotalYModemBytes; }
        }

        public override int CurrentPacket
        {
            get { return port.CurrentYModemPacket; }
        }

        /// <summary>
        /// The flag is set before the abort, so Download sees a cancel and does not throw after the
        /// interrupted receive returns.
        /// </summary>
        public override void Cancel()
        {
            cancel = true;
            port.AbortYmodemXfer();
        }

        /// <summary>
        /// All the magic actually goes here.
        /// </summary>
        protected override void Download()
        {
            byte[] bytes = { 0, 0, 0, 0, 0, 0, 0 };
            Packet fileinfo = new Packet(EOpcodes.SDR_BEGIN_LOG_DOWNLOAD);
            Packet response = new Packet();

            // Times before 1970 are raised to 1/1/1970 before packing. The constructor's
            // DateTime(0) is year 1, so an unset time is sent as 1/1/1970.
            if (StartTime < new DateTime(1970, 1, 1, 0, 0, 0))
            {
                Trace.WriteLine("Adjusting SDR start time to 1/1/70");
                StartTime = new DateTime(1970, 1, 1, 0, 0, 0);
            }
            if (EndTime < new DateTime(1970, 1, 1, 0, 0, 0))
            {
                Trace.WriteLine("Adjusting SDR end time to 1/1/70");
                EndTime = new DateTime(1970, 1, 1, 0, 0, 0);
            }

            // Every span fills two time slots and then a bool. A seven-byte zero block takes the
            // place of any end that is not given, and only SinceLast sends true.
            switch (Span)
            {
                case EDownloadSpans.SinceLast:
                    fileinfo.AddData(bytes);
                    fileinfo.AddData(bytes);
                    fileinfo.AddBool(true);
                    break;
                case EDownloadSpans.WholeLog:
                    fileinfo.AddData(bytes);
                    fileinfo.AddData(bytes);
                    fileinfo.AddBool(false);
                    break;
                case EDownloadSpans.StartTimeToEndTime:
                    fileinfo.AddTime(StartTime);
                    fileinfo.AddTime(EndTime);
                    fileinfo.AddBool(false);
                    break;
                case EDownloadSpans.StartTimeToEndLog:
                    fileinfo.AddTime(StartTime);
                    fileinfo.AddData(bytes);
                    fileinfo.AddBool(false);
                    break;
                case EDownloadSpans.StartLogToEndTime:
                    fileinfo.AddData(bytes);
                    fileinfo.AddTime(EndTime);
                    fileinfo.AddBool(false);
                    break;
            }
            // The packet ends with the current local baud rate and the RealDownload flag.
            fileinfo.AddINT32((int)port.Port.Settings.BaudRate);
            fileinfo.AddBool(RealDownload);

            if (port.Send(fileinfo, response))
            {
                SerialComm.BaudRates remote_baud;

                // The first INT32 of the reply is the baud rate for the YModem transfer.
                // OpenYModem returns the previous rate so that CloseYModem can restore it.
                remote_baud = (SerialComm.BaudRates)response.GetINT32(0);
                SerialComm.BaudRates save_baud = port.OpenYModem(remote_baud);

                // If a cancel has already arrived, the receive is skipped. A failed receive stores
                // the port's YModem error text in status.
                if (!cancel && (port.ReceiveYModemFile(FileName) == false))
                {
                    error = true;
                    status = port.GetYModemError();
                }

                port.CloseYModem(save_baud);
                // A cancelled download ends quietly even when error is set.
                if ((error == true) && (cancel == false))
                {
                    throw new LogDownloadException("Error occurred during ymodem download.");
                }
            }
            else
            {
                throw new LogDownloadException("Error occurred initiating ymodem download.");
            }
        }

        public LogDownload(SDRSCPPort Port)
        {
            FileName = "$temp_log.bin";
            Span = EDownloadSpans.SinceLast;
            StartTime = new DateTime(0);
            EndTime = new DateTime(0);
            RealDownload = true;
            InitStateVars();
            port = Port;
        }
    }
}
