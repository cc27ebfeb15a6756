/*
 * Runs scheduled jobs against a device: log download, clock sync, setup fetch and setup upload.
 * Each job runs over either a Modbus master or a command-line session. The four job methods each
 * dispatch on the protocol field to a Modbus or command-line variant. Every variant picks a port
 * from the connection kind, opens it, and starts a library worker. It then polls that worker every
 * 100 or 200 ms while testing the inherited cancel signal, reports through the inherited status
 * and error fields, and closes the port if it opened. Capture from a TCP client can instead go
 * through st0 when the cloud flag is set, and the serialization hooks keep that flag consistent
 * with rawCapture.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Runtime.Serialization;
using System.Net.Sockets;
using Garvevex.Modbus;
using Garvevex.SerialComm;
using Garvevex.Xpert;
using EProtocols = Garvevex.Xpert.EProtocols;

namespace AutoPoll
{
    /// <summary>
    /// The class is saved with binary serialization and later fields are marked OptionalField. A
    /// new field must also be optional, and it must be given a value in OnDeserialized when the
    /// stream lacks it.
    /// </summary>
    [Serializable]
    public class XpertTask : DeviceTask
    {
        #region fields

        /// <summary>
        /// Chooses the Modbus or command-line variant in every job method. Any other value makes
        /// those methods throw NotImplementedException instead of setting error.
        /// </summary>
        protected EProtocols protocol;
        protected string logFile;
        /// <summary>
        /// Packet size handed to the Modbus log download, file get and file send workers; the
        /// command-line workers never receive it. The constructor sets it to 2048.
        /// </summary>
        protected int dataBytesPerPacket;

        /// <summary>
        /// One master is shared by all Modbus variants. Each call re-points its Port at the serial,
        /// TCP/IP or modem port for the current connection before opening it.
        /// </summary>
        protected internal SerialMaster mbMaster;

        /// <summary>
        /// Selects the st0 path in CaptureFromClient. Because the field is optional, a stream
        /// without it leaves it false until OnDeserialized weighs it against rawCapture.
        /// </summary>
        [OptionalField(VersionAdded = 5)]
        protected bool useHydrometCloudProtocol;

        /// <summary>
        /// No job reads this flag. It is written on save as the inverse of useHydrometCloudProtocol
        /// and read on load only to decide that flag.
        /// </summary>
        [OptionalField(VersionAdded = 3)]
        protected bool rawCapture;

        /// <summary>
        /// Runs the cloud-protocol capture and carries its own capture file paths. It holds a back
        /// reference to this task, which OnDeserialized restores after loading.
        /// </summary>
        [OptionalField(VersionAdded = 3)]
        protected ST0 st0;

        #endregion
        #region properties

        public override EDeviceTypes DeviceType => EDeviceTypes.Xpert;
        /// <summary>
        /// The setter casts the incoming Enum to EProtocols, so callers must pass an EProtocols
        /// value.
        /// </summary>
        public override Enum Protocol
        {
            get => protocol;
            set => protocol = (EProtocols)value;
        }
        public string LogFile
        {
            get => logFile;
            set => logFile = value;
        }
        public int DataBytesPerPacket
        {
            get => dataBytesPerPacket;
            set => dataBytesPerPacket = value;
        }
        public bool UseHydrometCloudProtocol
        {
            get => useHydrometCloudProtocol;
            set => useHydrometCloudProtocol = value;
        }
        public ST0 ST0
        {
            get => st0;
            set => st0 = value;
        }
        public override string ContextMenuItemText
        {
            get
            {
                // An empty string means no context menu entry. The entry shows only for an enabled
                // Capture task over TCP/IP that uses the cloud protocol.
                if (Action == (int)EDeviceActions.Capture && Connection == EConnections.TCPIP && UseHydrometCloudProtocol && sched.Enabled)
                    return "Send Command...";
                else return "";
            }
        }

        #endregion

        /// <summary>
        /// With the cloud flag set, this wraps the accepted client in portIP and runs st0 over a
        /// console built from the userName and password fields. It then copies st0's Error and
        /// Status into this task before closing. Unlike the job methods, the password here is
        /// passed whether or not RequiresLogin is set. With the flag clear, the base capture
        /// handles the client.
        /// </summary>
        protected override void CaptureFromClient(TcpClient client)
        {
            if (useHydrometCloudProtocol)
            {
                portIP.OpenFromClient(client);
                var console = new CommandLine(portIP, userName, password);
                st0.Run(console);
                error = st0.Error;
                status = st0.Status;
                portIP.CloseFromClient(client);
            }
            else
                base.CaptureFromClient(client);
        }

        /// <summary>
        /// Routes to the Modbus or command-line download; a third protocol value throws rather than
        /// reporting through status.
        /// </summary>
        protected override void DownloadLog(DateTime dtScheduled)
        {
            if (protocol == EProtocols.Modbus)
                DownloadLogUsingModbus(dtScheduled);
            else if (protocol == EProtocols.CommandLine)
                DownloadLogUsingCommandLine(dtScheduled);
            else throw new NotImplementedException("Xpert does not support the " + protocol.ToString() + " protocol");
        }

        protected void DownloadLogUsingModbus(DateTime dtScheduled)
        {
            // Direct uses the serial port, TCPIP and Redirector share portIP, and Modem uses
            // portModem. Any other connection keeps whatever Port the shared master already had.
            if (connection == EConnections.Direct)
                mbMaster.Port = port;
            else if (connection == EConnections.TCPIP || connection == EConnections.Redirector)
                mbMaster.Port = portIP;
            else if (connection == EConnections.Modem)
                mbMaster.Port = portModem;

            status = "Connecting...";
            // A failed open only sets error and status, and the download block below is skipped
            // without a close. Error is not cleared on entry, so if it is already true the whole
            // job is skipped.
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
                // log download
                var logDL = new Garvevex.Modbus.LogDownload(mbMaster);

                status = "Connected.";
                logDL.LogFile = logFile;
                logDL.DataBytesPerPacket = dataBytesPerPacket;
                logDL.StartTime = GetStartTime(dtScheduled);
                logDL.EndTime = GetEndTime(dtScheduled);
                logDL.OutputFile = GetOutputFileName(dtScheduled);
                logDL.SeparateDateTime = SeparateDateTime;

                // Start returns while the worker keeps running in the background. The loop below
                // polls IsDownloading every 100 ms and copies the worker's Status into this task
                // so progress is visible.
                logDL.Start();
                while (logDL.IsDownloading)
                {
                    // WaitOne with a zero timeout only tests the cancel signal and never blocks.
                    // After Cancel, the inner loop waits for the worker to stop, so the outer loop
                    // then ends and the error check below still runs.
                    if (cancelSignal.WaitOne(0, false))
                    {
                        status = "Cancelling...";
                        logDL.Cancel();
                        while (logDL.IsDownloading)
                            Thread.Sleep(100);
                    }
                    else
                    {
                        status = logDL.Status;
                        Thread.Sleep(100);
                    }
                }

                // The worker's Error decides the outcome. On failure its final Status is kept and
                // written to the trace, indented under the task name; on success status becomes
                // OK.
                if (logDL.Error)
                {
                    error = true;
                    status = logDL.Status;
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

                // The master is closed only on the path where it opened.
                mbMaster.Close();
            }
        }

        protected void DownloadLogUsingCommandLine(DateTime dtScheduled)
        {
            SerialPort serPort;
            // Unlike the Modbus variants, any connection other than TCPIP, Redirector or Modem
            // falls back to the direct serial port, so serPort is always assigned.
            if (connection == EConnections.TCPIP || connection == EConnections.Redirector)
                serPort = portIP;
            else if (connection == EConnections.Modem)
                serPort = portModem;
            else
                serPort = port;

            status = "Connecting...";
            try
            {
                serPort.Open();
            }
            catch (Exception ex)
            {
                status = "Failed connecting: " + ex.Message;
                error = true;
            }

            if (!error)
            {
                // log download
                var logDL = new Garvevex.Xpert.LogDownload(serPort);

                status = "Connected.";
                logDL.LogFile = logFile;
                logDL.StartTime = GetStartTime(dtScheduled);
                logDL.EndTime = GetEndTime(dtScheduled);
                logDL.OutputFile = GetOutputFileName(dtScheduled);
                logDL.SeparateDateTime = SeparateDateTime;

                // login
                var console = new CommandLine(serPort, UserName, RequiresLogin ? Password : "");
                // The password is sent only when RequiresLogin is set; otherwise an empty string
                // is used. If Login fails, error and status are set, the download never starts,
                // and the port is still closed below.
                if (console.Login())
                {
                    logDL.Start();
                    while (logDL.IsDownloading)
                    {
                        if (cancelSignal.WaitOne(0, false))
                        {
                            status = "Cancelling...";
                            logDL.Cancel();
                            while (logDL.IsDownloading)
                                Thread.Sleep(100);
                        }
                        else
                        {
                            // Progress prints the worker's CurrentPacket followed by k; packet 12
                            // shows as Downloading 12k. This loop refreshes every 200 ms rather
                            // than 100.
                            status = string.Format("Downloading {0}k",logDL.CurrentPacket);
                            Thread.Sleep(200);
                        }
                    }

                    if (logDL.Error)
                    {
                        error = true;
                        status = logDL.Status;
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
                }
                else
                {
                    error = true;
                    status = "Login failed";
                    Trace.WriteLine(Name + ": Login failed.");
                }

                serPort.Close();
            }
        }

        /// <summary>
        /// Same protocol dispatch as DownloadLog. The scheduled time is passed on, though neither
        /// sync variant uses it.
        /// </summary>
        protected override void SyncTime(DateTime dtScheduled)
        {
            if (protocol == EProtocols.Modbus)
                SyncTimeUsingModbus(dtScheduled);
            else if (protocol == EProtocols.CommandLine)
                SyncTimeUsingCommandLine(dtScheduled);
            else throw new NotImplementedException("Xpert does not support time sync using " + protocol.ToString() + " protocol");
        }

        /// <summary>
        /// Follows the Modbus download pattern, with the TimeSync worker and its IsSyncing flag in
        /// place of the log worker.
        /// </summary>
        protected void SyncTimeUsingModbus(DateTime dtScheduled)
        {
            if (connection == EConnections.Direct)
                mbMaster.Port = port;
            else if (connection == EConnections.TCPIP || connection == EConnections.Redirector)
                mbMaster.Port = portIP;
            else if (connection == EConnections.Modem)
                mbMaster.Port = portModem;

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
                // time sync
                var timeSync = new Garvevex.Modbus.TimeSync(mbMaster);

                status = "Connected.";
                // TimeSpan takes hours, minutes and seconds, so localTimeOffset counts minutes. A
                // value of 90 gives an offset of 1 hour 30 minutes, and -60 gives minus one hour.
                timeSync.LocalTimeOffset = new TimeSpan(0, localTimeOffset, 0);

                timeSync.Start();
                while (timeSync.IsSyncing)
                {
                    if (cancelSignal.WaitOne(0, false))
                    {
                        status = "Cancelling...";
                        timeSync.Cancel();
                        while (timeSync.IsSyncing)
                            Thread.Sleep(100);
                    }
                    else
                    {
                        status = timeSync.Status;
                        Thread.Sleep(100);
                    }
                }

                if (timeSync.Error)
                {
                    error = true;
                    status = timeSync.Status;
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

        protected void SyncTimeUsingCommandLine(DateTime dtScheduled)
        {
            SerialPort serPort;
            if (connection == EConnections.TCPIP || connection == EConnections.Redirector)
                serPort = portIP;
            else if (connection == EConnections.Modem)
                serPort = portModem;
            else
                serPort = port;

            status = "Connecting...";
            try
            {
                serPort.Open();
            }
            catch (Exception ex)
            {
                status = "Failed connecting: " + ex.Message;
                error = true;
            }

            if (!error)
            {
                // login
                var console = new CommandLine(serPort, UserName, RequiresLogin ? Password : "");
                // The TimeSync worker is created only after a successful login. A failed login
                // sets error, skips the sync and still closes the port.
                if (console.Login())
                {
                    // time sync
                    var timeSync = new Garvevex.Xpert.TimeSync(serPort);
                    status = "Connected.";
                    timeSync.LocalTimeOffset = new TimeSpan(0, localTimeOffset, 0);

                    timeSync.Start();
                    while (timeSync.IsSyncing)
                    {
                        if (cancelSignal.WaitOne(0, false))
                        {
                            status = "Cancelling...";
                            timeSync.Cancel();
                            while (timeSync.IsSyncing)
                                Thread.Sleep(100);
                        }
                        else
                        {
                            status = timeSync.Status;
                            Thread.Sleep(100);
                        }
                    }

                    if (timeSync.Error)
                    {
                        error = true;
                        status = timeSync.Status;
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
                }
                else
                {
                    error = true;
                    status = "Login failed";
                    Trace.WriteLine(Name + ": Login failed.");
                }

                serPort.Close();
            }
        }

        /// <summary>
        /// Fetches the setup file, remoteFile on the device to localFile here, using the Modbus or
        /// command-line variant chosen by protocol.
        /// </summary>
        public override void GetSetup()
        {
            if (protocol == EProtocols.Modbus)
                GetSetupUsingModbus();
            else if (protocol == EProtocols.CommandLine)
                GetSetupUsingCommandLine();
            else throw new NotImplementedException("Xpert does not support setup get using " + protocol.ToString() + " protocol");
        }

        protected void GetSetupUsingModbus()
        {
            if (connection == EConnections.Direct)
                mbMaster.Port = port;
            else if (connection == EConnections.TCPIP || connection == EConnections.Redirector)
                mbMaster.Port = portIP;
            else if (connection == EConnections.Modem)
                mbMaster.Port = portModem;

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
                // file get
                var fileGet = new Garvevex.Modbus.FileGet(mbMaster);

                status = "Connected.";
                // The Modbus fetch takes the packet size; the command-line fetch below is given
                // only the two file names.
                fileGet.DataBytesPerPacket = dataBytesPerPacket;
                fileGet.LocalFile = localFile;
                fileGet.RemoteFile = remoteFile;

                fileGet.Start();
                while (fileGet.IsGetting)
                {
                    if (cancelSignal.WaitOne(0, false))
                    {
                        status = "Cancelling...";
                        fileGet.Cancel();
                        while (fileGet.IsGetting)
                            Thread.Sleep(100);
                    }
                    else
                    {
                        status = fileGet.Status;
                        Thread.Sleep(100);
                    }
                }

                if (fileGet.Error)
                {
                    error = true;
                    status = fileGet.Status;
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

        protected void GetSetupUsingCommandLine()
        {
            SerialPort serPort;
            if (connection == EConnections.TCPIP || connection == EConnections.Redirector)
                serPort = portIP;
            else if (connection == EConnections.Modem)
                serPort = portModem;
            else
                serPort = port;

            status = "Connecting...";
            try
            {
                serPort.Open();
            }
            catch (Exception ex)
            {
                status = "Failed connecting: " + ex.Message;
                error = true;
            }

            if (!error)
            {
                // login
                var console = new CommandLine(serPort, UserName, RequiresLogin ? Password : "");
                if (console.Login())
                {
                    // file get
                    var fileGet = new Garvevex.Xpert.FileGet(serPort);

                    status = "Connected.";
                    fileGet.LocalFile = localFile;
                    fileGet.RemoteFile = remoteFile;

                    fileGet.Start();
                    while (fileGet.IsGetting)
                    {
                        if (cancelSignal.WaitOne(0, false))
                        {
                            status = "Cancelling...";
                            fileGet.Cancel();
                            while (fileGet.IsGetting)
                                Thread.Sleep(100);
                        }
                        else
                        {
                            // Progress shows the worker's current and total packet counts, for
                            // example Getting 3k of 10k, refreshed every 100 ms.
                            status = String.Format("Getting {0}k of {1}k", fileGet.CurrentPacket, fileGet.TotalPackets);
                            Thread.Sleep(100);
                        }
                    }

                    if (fileGet.Error)
                    {
                        error = true;
                        status = fileGet.Status;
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
                }
                else
                {
                    status = "Login failed";
                    error = true;
                    Trace.WriteLine(Name + ": Login failed.");
                }

                serPort.Close();
            }
        }

        /// <summary>
        /// Uploads localFile to the device and reboots it on success, using the variant chosen by
        /// protocol; other protocol values throw.
        /// </summary>
        public override void SendSetup()
        {
            if (protocol == EProtocols.Modbus)
                SendSetupUsingModbus();
            else if (protocol == EProtocols.CommandLine)
                SendSetupUsingCommandLine();
            else throw new NotImplementedException("Xpert does not support setup send using " + protocol.ToString() + " protocol");
        }

        protected void SendSetupUsingModbus()
        {
            if (connection == EConnections.Direct)
                mbMaster.Port = port;
            else if (connection == EConnections.TCPIP || connection == EConnections.Redirector)
                mbMaster.Port = portIP;
            else if (connection == EConnections.Modem)
                mbMaster.Port = portModem;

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
                // file send
                var fileSend = new Garvevex.Modbus.FileSend(mbMaster);

                status = "Connected.";
                fileSend.RemoteFile = remoteFile;
                fileSend.LocalFile = localFile;
                fileSend.DataBytesPerPacket = dataBytesPerPacket;

                fileSend.Start();
                while (fileSend.IsSending)
                {
                    if (cancelSignal.WaitOne(0, false))
                    {
                        status = "Cancelling...";
                        fileSend.Cancel();
                        while (fileSend.IsSending)
                            Thread.Sleep(100);
                    }
                    else
                    {
                        status = fileSend.Status;
                        Thread.Sleep(100);
                    }
                }

                if (fileSend.Error)
                {
                    error = true;
                    status = fileSend.Status;
                    Trace.WriteLine(Name + ": Ending FAILED setup send attempt. Status...");
                    Trace.Indent();
                    Trace.Write(status + "\r\n");
                    Trace.Unindent();
                }
                else
                {
                    // turn off recording before reboot so we don't rewrite recording setup
                    status = "Turning off recording...";
                    // A false result from StopRecording is only written to the trace. The reboot
                    // is still sent and the upload still counts as successful.
                    var m = new Garvevex.Modbus.Modbus(mbMaster);
                    if (!m.StopRecording())
                        Trace.WriteLine("Failure turning off recording before reboot.");

                    // reboot device to load new setup
                    status = "Rebooting...";
                    // The result of Reboot is not checked. The task waits 2000 ms before the
                    // master is closed, and status becomes OK regardless.
                    m.Reboot();
                    Thread.Sleep(2000);

                    status = "OK";
                    Trace.WriteLine(Name + ": Ending successful setup send attempt.");
                }

                mbMaster.Close();
            }
        }

        protected void SendSetupUsingCommandLine()
        {
            SerialPort serPort;
            if (connection == EConnections.TCPIP || connection == EConnections.Redirector)
                serPort = portIP;
            else if (connection == EConnections.Modem)
                serPort = portModem;
            else
                serPort = port;

            // check that local file can be opened
            FileStream fileStream;
            try
            {
                // The local file is opened only to prove it is readable and to measure its length.
                // If this fails, the method returns before any port is opened, so there is nothing
                // to close.
                fileStream = new FileStream(localFile, FileMode.Open, FileAccess.Read);
            }
            catch (Exception ex)
            {
                status = "Failed to open local file: " + ex.Message;
                error = true;
                return;
            }
            // get total packet count
            int totalPackets = (int)fileStream.Length / 1024 + 1;
            // totalPackets counts 1024-byte blocks plus one: 2500 bytes gives 2 + 1 = 3, and
            // exactly 2048 bytes also gives 3. The value only feeds the progress text; it is not
            // passed to the sender.
            fileStream.Close();

            status = "Connecting...";
            try
            {
                serPort.Open();
            }
            catch (Exception ex)
            {
                status = "Failed connecting: " + ex.Message;
                error = true;
            }

            if (!error)
            {
                // login
                var console = new CommandLine(serPort, UserName, RequiresLogin ? Password : "");
                if (console.Login())
                {
                    // file send
                    var fileSend = new Garvevex.Xpert.FileSend(serPort);

                    status = "Connected.";
                    fileSend.LocalFile = localFile;

                    fileSend.Start();
                    while (fileSend.IsSending)
                    {
                        if (cancelSignal.WaitOne(0, false))
                        {
                            status = "Cancelling...";
                            fileSend.Cancel();
                            while (fileSend.IsSending)
                                Thread.Sleep(100);
                        }
                        else
                        {
                            // Progress pairs the worker's packet count with the total computed
                            // above, for example Sending 2k of 3k.
                            status = String.Format("Sending {0}k of {1}k", fileSend.CurrentPacket, totalPackets);
                            Thread.Sleep(100);
                        }
                    }

                    if (fileSend.Error)
                    {
                        error = true;
                        status = fileSend.Status;
                        Trace.WriteLine(Name + ": Ending FAILED setup send attempt. Status...");
                        Trace.Indent();
                        Trace.Write(status + "\r\n");
                        Trace.Unindent();
                    }
                    else
                    {
                        // turn off recording before reboot so we don't rewrite recording setup
                        status = "Stopping recording...";
                        // The result of StopRecording is not checked. The reboot is a raw reboot
                        // command ended by a carriage return, followed by a 2 second wait before
                        // the port closes.
                        console.StopRecording();

                        // reboot device to load new setup
                        status = "Rebooting to load setup...";
                        console.Output("reboot\r");
                        Thread.Sleep(2000);

                        status = "OK";
                        Trace.WriteLine(Name + ": Ending successful setup send attempt.");
                    }
                }
                else
                {
                    error = true;
                    status = "Login failed";
                    Trace.WriteLine(Name + ": Login failed.");
                }

                serPort.Close();
            }
        }

        /// <summary>
        /// Sets the defaults: command-line protocol, ssp.log as the device log, 2048-byte packets,
        /// and one file name for both local and remote setup. Subclasses such as AlphaTask
        /// overwrite these names after this constructor runs. The shared Modbus master and st0 are
        /// created here, and st0 receives a back reference to the new task.
        /// </summary>
        public XpertTask(ScheduleEntry schedEntry)
            : base(schedEntry)
        {
            protocol = EProtocols.CommandLine;
            logFile = "ssp.log";
            dataBytesPerPacket = 2048;
            localFile = "Xpert.ssf";
            remoteFile = "Xpert.ssf";

            mbMaster = new SerialMaster();

            // Both flags start false, but saving writes rawCapture as true whenever the cloud flag
            // is off.
            rawCapture = false;
            useHydrometCloudProtocol = false;
            st0 = new ST0(this);
        }

        #region Serialization

        /// <summary>
        /// Derives rawCapture from the cloud flag just before writing, so every saved task carries
        /// exactly one of the two flags set.
        /// </summary>
        [OnSerializing]
        void OnSerializing(StreamingContext context)
        {
            rawCapture = !useHydrometCloudProtocol;
        }

        /// <summary>
        /// Rebuilds st0 when the stream lacked it, and points its Task back at this object in
        /// either case. If both flags load false, as from a stream missing both optional fields,
        /// the cloud protocol is switched on. A stream saved with the flag off carries rawCapture
        /// true, so the flag stays off.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            if (st0 == null)
                st0 = new ST0(this);
            st0.Task = this;

            if (!useHydrometCloudProtocol && !rawCapture)
                useHydrometCloudProtocol = true;
        }

        [OnDeserializing]
        void OnDeserializing(StreamingContext sc)
        {
        }

        #endregion
    }
}
