/*
 * Defines the abstract base for scheduled device jobs. ExecuteAction dispatches on the integer
 * action code to a log download, a time sync, a setup read, a setup write or a continuous capture.
 * Each of the first four "AndSaveLastData" wrappers calls an abstract device-specific step and
 * then copies what that step produced into lastData. Download windows come from GetStartTime and
 * GetEndTime, which can read the last line of the previous output file through ParseDateTime so
 * the next download resumes just after it. Capture runs until cancelSignal is set, reading a
 * serial or modem port or accepting TCP clients, while a second thread waits on the same signal to
 * tear down the TCP listener and client. Settings persist through binary serialization, with
 * later-added fields marked optional.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Runtime.Serialization;

using Garvevex.SerialComm;
using Garvevex.DeviceActions;
using System.Diagnostics;

namespace AutoPoll
{
    /// <summary>
    /// Subclasses supply DeviceType, Protocol and the four device steps, and may override the
    /// capture routines or add actions through ExecuteUncommonAction; everything not marked
    /// NonSerialized is written with the scheduled task.
    /// </summary>
    [Serializable]
    abstract public class DeviceTask : Task
    {
        /// <summary>
        /// Holds an EDeviceActions value stored as an int; ExecuteAction compares it with each
        /// known value and passes any other code to ExecuteUncommonAction, so subclasses can add
        /// their own action codes.
        /// </summary>
        protected int action;
        protected EConnections connection;
        /// <summary>
        /// Minutes added to the scheduled time to get device-local time; it is used as the minutes
        /// argument of TimeSpan, so a value of 60 turns a 12:00 schedule into 13:00.
        /// </summary>
        protected int localTimeOffset;
        protected EDownloadTypes dlType;
        /// <summary>
        /// Used by the RecentSpan download type and by the Limit fallback of SinceLast when no
        /// earlier end point can be found.
        /// </summary>
        protected System.TimeSpan dlSpan;
        /// <summary>
        /// Base output path; when OneFilePerDownload is set, GetOutputFileName inserts the
        /// delimiter and a timestamp before its extension.
        /// </summary>
        protected string dlOutputFile;
        protected string localFile;
        protected string remoteFile;

        /// <summary>
        /// CaptureSerial picks port or portModem by the connection type, while TCP capture takes
        /// its listening port and allowed peer address from portIP.
        /// </summary>
        protected internal SerialPort port;
        protected internal SerialPortIP portIP;
        protected internal Modem portModem;

        /// <summary>
        /// OptionalField lets data saved before these fields existed still deserialize; the missing
        /// fields keep their default values, and requiresLogin is also reset in OnDeserializing.
        /// </summary>
        [OptionalField(VersionAdded = 2)]
        protected bool requiresLogin;
        [OptionalField(VersionAdded = 2)]
        protected string userName;
        [OptionalField(VersionAdded = 2)]
        protected string password;
        [OptionalField(VersionAdded = 2)]
        protected bool limit;
        [OptionalField(VersionAdded = 2)]
        protected bool oneFilePerDownload;
        [OptionalField(VersionAdded = 2)]
        protected string delimiter;
        [OptionalField(VersionAdded = 3)]
        protected bool separateDateTime;

        /// <summary>
        /// Only held in memory and advanced after an error-free download; it is zero after
        /// deserialization, and GetStartTime uses it as a fallback only when its Ticks are above
        /// zero.
        /// </summary>
        [NonSerialized]
        protected DateTime dtLastDownloadTime;
        /// <summary>
        /// Shared between the capture thread and MonitorForStopThread; null means no listener is
        /// active, and CaptureTCPIP spins until it is null before creating a new one.
        /// </summary>
        [NonSerialized]
        protected TcpListener captureListener;
        [NonSerialized]
        protected TcpClient captureClient;

        public abstract EDeviceTypes DeviceType { get; }

        public abstract System.Enum Protocol { get; set; }

        /// <summary>
        /// Casting the stored int to the enum gives the member name, or the plain number for a code
        /// that has no named member.
        /// </summary>
        public override string ActionID
        {
            get { return ((EDeviceActions)Action).ToString(); }
        }
        public override string TypeID
        {
            get { return DeviceTypes.GetName(DeviceType); }
        }

        /// <summary>
        /// Only the Capture action is continuous; every other action finishes after one pass
        /// through ExecuteAction.
        /// </summary>
        public override bool IsContinuous
        {
            get
            {
                return (action == (int)EDeviceActions.Capture);
            }
        }
        protected override void ExecuteAction(DateTime dtScheduled)
        {
            // Cleared first so that actions which save nothing, and runs that fail before saving,
            // leave an empty array rather than the previous run's data.
            lastData = new byte[0];
            if (action == (int)EDeviceActions.DownloadLog)
            {
                DownloadLogAndSaveLastData(dtScheduled);
            } else if (action == (int)EDeviceActions.SyncTime)
            {
                SyncTimeAndSaveLastData(dtScheduled);
            } else if (action == (int)EDeviceActions.GetSetup)
            {
                GetSetupAndSaveLastData();
            } else if (action == (int)EDeviceActions.SendSetup)
            {
                SendSetupAndSaveLastData();
            } else if (action == (int)EDeviceActions.Capture)
            {
                Capture(dtScheduled);
            }
            else
            {
                ExecuteUncommonAction(dtScheduled);
            }

            // A run that ends with Error set also ends with an empty lastData, even if a wrapper
            // already copied bytes into it.
            if (Error)
                lastData = new byte[0];
        }
        /// <summary>
        /// Reached only for action codes that ExecuteAction does not handle itself; the base
        /// version just writes a trace line, so subclasses that add actions override it.
        /// </summary>
        protected virtual void ExecuteUncommonAction(DateTime dtScheduled)
        {
            System.Diagnostics.Trace.WriteLine("Internal error: Invocation of base ExecuteUncommonAction().");
        }
        public int Action
        {
            get { return action; }
            set { action = value; }
        }
        public EConnections Connection
        {
            get { return connection; }
            set { connection = value; }
        }
        public int LocalTimeOffset
        {
            get { return localTimeOffset; }
            set { localTimeOffset = value; }
        }
        public EDownloadTypes DownloadType
        {
            get { return dlType; }
            set { dlType = value; }
        }
        public System.TimeSpan DownloadSpan
        {
            get { return dlSpan; }
            set { dlSpan = value; }
        }
        public bool SeparateDateTime
        {
            get { return separateDateTime; }
            set { separateDateTime = value; }
        }
        public string DownloadOutputFile
        {
            get { return dlOutputFile; }
            set { dlOutputFile = value; }
        }
        public string LocalFile
        {
            get { return localFile; }
            set { localFile = value; }
        }
        public string RemoteFile
        {
            get { return remoteFile; }
            set { remoteFile = value; }
        }
        public bool RequiresLogin
        {
            get { return requiresLogin; }
            set { requiresLogin = value; }
        }
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }
        public string Password
        {
            get { return password; }
            set { password = value; }
        }
        public bool Limit
        {
            get { return limit; }
            set { limit = value; }
        }
        public bool OneFilePerDownload
        {
            get { return oneFilePerDownload; }
            set { oneFilePerDownload = value; }
        }
        public string Delimiter
        {
            get { return delimiter; }
            set { delimiter = value; }
        }
        protected void DownloadLogAndSaveLastData(DateTime dtScheduled)
        {
            // Holds the output file's length before the download, so lastData gets only the bytes
            // this run appended. For example, a 500-byte file that grows to 800 bytes gives 300
            // bytes.
            long offset = 0;

            // Find the current file size to seek to before saving the last data
            if (!this.OneFilePerDownload)
            {
                try
                {
                    // GetOutputFileName is called with the same dtScheduled before and after the
                    // download, so both calls name the same file.
                    FileInfo fInfo = new FileInfo(GetOutputFileName(dtScheduled));
                    offset = fInfo.Length;
                }
                catch { /* the file probably doesn't exist yet */ }
            }

            DownloadLog(dtScheduled);

            // WaitOne with a zero timeout only polls the signal; a cancelled download updates
            // neither dtLastDownloadTime nor lastData.
            if (!cancelSignal.WaitOne(0, false))
            {
                // Only an error-free run moves the in-memory fallback used by GetStartTime.
                if (!error)
                    dtLastDownloadTime = dtScheduled;

                if (File.Exists(GetOutputFileName(dtScheduled)))
                {
                    FileStream fStream = null;

                    try
                    {
                        fStream = File.OpenRead(GetOutputFileName(dtScheduled));
                        fStream.Seek(offset, SeekOrigin.Begin);
                        // The length of the part written by this run, taken from the file's
                        // current size minus the size recorded before the download.
                        int len = (int)(fStream.Length - offset);
                        lastData = new byte[len];
                        fStream.Read(lastData, 0, len);
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine(Name + ": Error determining last downloaded data: " + e.Message);
                    }
                    finally
                    {
                        if (fStream != null)
                            fStream.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Chooses the first timestamp to request by download type; any type not handled below
        /// keeps the fixed default start, which asks for the whole log.
        /// </summary>
        protected DateTime GetStartTime(DateTime dtNext)
        {
            DateTime dtStart = new DateTime(2000, 1, 1);

            if (dlType == EDownloadTypes.SinceLast)
            {
                String bestMatch;

                // Starts from the configured name; it is replaced only when that file is missing
                // and timestamped per-download files are in use.
                bestMatch = dlOutputFile;

                try
                {
                    // Use this filename if it exists or if we aren't doing one file per download. Otherwise look for
                    // newer files...
                    if (!File.Exists(bestMatch) && this.OneFilePerDownload)
                    {
                        // Find the most recent download file, since they now contain a timestamp in the filename
                        string countMask = Path.GetFileNameWithoutExtension(this.dlOutputFile) +
                            this.delimiter + "*" + Path.GetExtension(this.dlOutputFile);
                        // GetFullPath resolves a relative output name against the current
                        // directory before the directory is searched.
                        string dir = Path.GetDirectoryName(Path.GetFullPath(this.dlOutputFile));
                        // With output file "Log.csv" and delimiter "-", the mask is "Log-*.csv",
                        // which matches the names GetOutputFileName builds for each download.
                        string[] matchingFiles = Directory.GetFiles(dir, countMask,
                            System.IO.SearchOption.TopDirectoryOnly);

                        // Keeps the match with the newest LastWriteTime; if nothing matches,
                        // bestMatch stays the missing configured file, the StreamReader below
                        // throws and the outer catch picks the start time.
                        DateTime dt = new DateTime(0);
                        foreach (string f in matchingFiles)
                        {
                            FileInfo fInfo = new FileInfo(f);

                            if (fInfo.LastWriteTime > dt)
                            {
                                bestMatch = f;
                                dt = fInfo.LastWriteTime;
                            }
                        }
                    }

                    // Reads the whole file and keeps only its last line; an empty file or an empty
                    // last line throws into the fallback below.
                    using (StreamReader readIn = new StreamReader(bestMatch))
                    {
                        String str = "";
                        String lastLine = "";
                        while ((str = readIn.ReadLine()) != null)
                            lastLine = str;

                        if (lastLine.Length == 0)
                            throw new Exception("Input file is empty.");

                        try
                        {
                            // ParseDateTime returns zero ticks only when it found neither a date
                            // nor a time, which is treated as a parse failure here.
                            dtStart = ParseDateTime(lastLine);

                            // If we can't parse the date time then don't add this 
                            // to our start time - with the reasoning that starting at the 
                            // file's last write time is a better guess than starting at 
                            // the epoch.
                            if (dtStart.Ticks == 0)
                                throw new Exception("Failed parsing date-time (ParseDateTime() failure)");

                            // One second is added so the record already saved on the last line is
                            // not requested again; a last entry at 14:30:00 gives a start of
                            // 14:30:01.
                            dtStart += new TimeSpan(0, 0, 1);
                        }
                        catch
                        {
                            System.Diagnostics.Trace.WriteLine(Name + ": Failed parsing last start time from file " + bestMatch + ": " + lastLine);
                            // Rethrowing sends control to the outer catch, which picks a start
                            // time without using the file.
                            throw;
                        }

                        System.Diagnostics.Trace.WriteLine(Name + ": Found last csv entry in " + bestMatch + ". Using start time of " + dtStart);
                    }
                }
                catch
                {
                    // Fallback order: the last in-memory download time plus the offset and one
                    // second; if there is none, and Limit is set, the span before the scheduled
                    // local time; otherwise the fixed default start, which requests the whole log.
                    if (dtLastDownloadTime.Ticks > 0)
                    {
                        // The TimeSpan arguments are days, hours, minutes and seconds, so this
                        // adds localTimeOffset minutes and one second.
                        dtStart = dtLastDownloadTime + new TimeSpan(0, 0, localTimeOffset, 1);
                    }
                    else if (this.Limit == true)
                    {
                        // Try local span
                        dtStart = dtNext + new TimeSpan(0, 0, localTimeOffset, 0) - dlSpan;
                        System.Diagnostics.Trace.WriteLine(Name + ": Failed to find last csv entry in " + bestMatch + ". Limiting span to " + dlSpan);
                    }
                    else
                    {
                        dtStart = new DateTime(2000, 1, 1);
                        System.Diagnostics.Trace.WriteLine(Name + ": Failed to find last csv entry in " + bestMatch + " during first run. Requesting whole log (limit option is disabled).");
                    }
                }
            }
            else if (dlType == EDownloadTypes.RecentSpan)
            {
                // With dtNext at 10:00, an offset of 0 and a one-hour span, the start is 09:00:01;
                // the extra second matches the SinceLast rule of not repeating a boundary record.
                dtStart = dtNext + new TimeSpan(0, 0, localTimeOffset, 1) - dlSpan;
            }
            else if (dlType == EDownloadTypes.Yesterday)
            {
                DateTime newDate;
                // With an offset of 0 and dtNext at 00:05, the start becomes midnight at the
                // beginning of the previous day.
                newDate = dtNext + new TimeSpan(0, 0, localTimeOffset, 0);
                // Go to the previous day
                newDate -= new TimeSpan(1, 0, 0, 0);

                // Reset the time to midnight
                dtStart = newDate.Date;
            }

            return dtStart;
        }
        /// <summary>
        /// The end is the scheduled time shifted by the local offset, except for Yesterday. For
        /// Yesterday it calls GetStartTime again and adds 23:59:59, which gives the last whole
        /// second of the previous day.
        /// </summary>
        protected DateTime GetEndTime(DateTime dtNext)
        {
            DateTime dtEnd = new DateTime(0);

            if (dlType == EDownloadTypes.Yesterday)
            {
                // End time is the day after the start time and time is at the end of the day.
                dtEnd = GetStartTime(dtNext) + new TimeSpan(23, 59, 59);
            }
            else
            {
                dtEnd = dtNext + new TimeSpan(0, 0, localTimeOffset, 0);
            }

            return dtEnd;
        }
        /// <summary>
        /// Splits a CSV line on commas and takes the date from a field that has two or more slashes
        /// or two or more dashes, parsed with en-US rules. The time of day comes from a field that
        /// has a colon and neither of those. A line whose fields are month/day/year and
        /// hours:minutes:seconds yields that date plus that time; without a date the result is a
        /// time after the zero DateTime.
        /// </summary>
        public static DateTime ParseDateTime(string str)
        {
            DateTime dt = new DateTime(0);
            TimeSpan ts = new TimeSpan(0);

            // We'll hard code this to US format for the time being:
            DateTimeFormatInfo format = (new CultureInfo("en-US", false)).DateTimeFormat;
            bool bHasDate = false, bHasTime = false;

            if (str.Length > 0)
            {
                string[] tok = str.Split(',');

                foreach (string st in tok)
                {
                    if (st.Contains("/"))
                    {
                        // Requiring at least two slashes skips fields such as a single fraction or
                        // ratio that are not dates.
                        if (st.IndexOf('/') != st.LastIndexOf('/'))
                        {
                            if (!DateTime.TryParse(st, format, System.Globalization.DateTimeStyles.None, out dt))
                                Trace.WriteLine("Failed parsing " + st + " into date.");
                            else
                                bHasDate = true;
                        }
                    }
                    else if (st.Contains("-"))
                    {
                        // Applies the same two-separator rule to dash-separated dates, so a field
                        // with a single dash, such as a negative reading, is skipped.
                        if (st.IndexOf('-') != st.LastIndexOf('-'))
                        {
                            if (!DateTime.TryParse(st, format, System.Globalization.DateTimeStyles.None, out dt))
                                Trace.WriteLine("Failed parsing " + st + " into date.");
                            else
                                bHasDate = true;
                        }
                    }
                    else if (st.Contains(":"))
                    {
                        // The time field is added to the date as an offset rather than parsed as
                        // part of it, because the two come from separate columns.
                        if (TimeSpan.TryParse(st, out ts) == false)
                            Trace.WriteLine("Failed parsing " + st + " into time.");
                        else
                            bHasTime = true;
                    }
                    // Parsing stops at the first pair of date and time fields, so later columns
                    // that look like dates or times are ignored.
                    if (bHasDate == true && bHasTime == true)
                        break;
                }
            }

            return dt + ts;
        }
        public virtual string GetOutputFileName(DateTime dtScheduled)
        {
            return GetOutputFileName(dtScheduled, dlOutputFile);
        }
        /// <summary>
        /// Without OneFilePerDownload the default name is returned unchanged and every run appends
        /// to that one file. Otherwise "dir\Log.csv" with delimiter "-" becomes "dir\Log-yyyyMMdd -
        /// HHmmss.csv", filled from dt.
        /// </summary>
        public virtual string GetOutputFileName(DateTime dt, string defaultName)
        {
            if (!OneFilePerDownload)
                return defaultName;

            string dir = Path.GetDirectoryName(defaultName) + "\\";
            string baseName = Path.GetFileNameWithoutExtension(defaultName);
            string ext = Path.GetExtension(defaultName);
            string strDate = dt.ToString("yyyyMMdd - HHmmss");

            return dir + baseName + this.delimiter + strDate + ext;
        }
        /// <summary>
        /// lastData records the scheduled time as text after SyncTime returns, regardless of how
        /// the sync went; ExecuteAction empties it afterward if Error is set.
        /// </summary>
        protected void SyncTimeAndSaveLastData(DateTime dtScheduled)
        {
            SyncTime(dtScheduled);
            lastData = Encoding.ASCII.GetBytes(dtScheduled.ToString());
        }
        /// <summary>
        /// After the subclass's GetSetup, the whole of localFile becomes lastData, but only when
        /// the run was neither cancelled nor marked with an error.
        /// </summary>
        protected void GetSetupAndSaveLastData()
        {
            GetSetup();

            if (!cancelSignal.WaitOne(0, false) && !error)
            {
                FileStream fStream = null;

                if (File.Exists(localFile))
                {
                    try
                    {
                        fStream = File.OpenRead(localFile);
                        fStream.Seek(0, SeekOrigin.Begin);
                        lastData = new byte[fStream.Length];
                        fStream.Read(lastData, 0, (int)fStream.Length);
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine(Name + ": Error determining last get setup data: " + e.Message);
                    }
                    finally
                    {
                        if (fStream != null)
                            fStream.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Mirrors GetSetupAndSaveLastData: after SendSetup, the whole of localFile becomes
        /// lastData if the run was not cancelled and has no error.
        /// </summary>
        protected void SendSetupAndSaveLastData()
        {
            SendSetup();

            if (!cancelSignal.WaitOne(0, false) && !error)
            {
                FileStream fStream = null;

                if (File.Exists(localFile))
                {
                    try
                    {
                        fStream = File.OpenRead(localFile);
                        fStream.Seek(0, SeekOrigin.Begin);
                        lastData = new byte[fStream.Length];
                        fStream.Read(lastData, 0, (int)fStream.Length);
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine(Name + ": Error determining last send setup data: " + e.Message);
                    }
                    finally
                    {
                        if (fStream != null)
                            fStream.Close();
                    }
                }
            }
        }
        /// <summary>
        /// The device-specific steps called by the wrappers above; after each returns, the wrappers
        /// check error and cancelSignal before saving lastData.
        /// </summary>
        protected abstract void DownloadLog(DateTime dtScheduled);
        protected abstract void SyncTime(DateTime dtScheduled);
        public abstract void GetSetup();
        public abstract void SendSetup();
        /// <summary>
        /// Needs exactly three colon-separated integers: "01:30:00" gives 1 hour 30 minutes, while
        /// "90:00" throws. Convert.ToInt32 throws on non-numeric parts, and the TimeSpan
        /// constructor carries large minutes or seconds into the next unit.
        /// </summary>
        public static TimeSpan StrToTimeSpan(string strTimeSpan)
        {
            int h = 0, m = 0, s = 0;
            char[] splitter = { ':' };
            string[] pieces = strTimeSpan.Split(splitter);
            if (pieces.Length == 3)
            {
                h = System.Convert.ToInt32(pieces[0]);
                m = System.Convert.ToInt32(pieces[1]);
                s = System.Convert.ToInt32(pieces[2]);
            }
            else
            {
                throw new Exception("Bad timespan format: " + strTimeSpan);
            }
            return new TimeSpan(h, m, s);
        }
        /// <summary>
        /// The monitor thread is started before the blocking capture begins; for serial and modem
        /// connections it returns at once, because CaptureSerial polls cancelSignal itself.
        /// </summary>
        public virtual void Capture(DateTime dtScheduled)
        {
            Thread monitorThread = new Thread(MonitorForStopThread);
            monitorThread.Start();

            if (connection == EConnections.Direct || connection == EConnections.Modem)
            {
                CaptureSerial(dtScheduled);
            }
            else
            {
                CaptureTCPIP(dtScheduled);
            }
        }
        /// <summary>
        /// Reads whatever the chosen port has buffered about once a second and appends it to the
        /// output file until cancelSignal is set. A failure to open sets error and skips the loop
        /// entirely.
        /// </summary>
        protected virtual void CaptureSerial(DateTime dtScheduled)
        {
            SerialPort serialPort;

            // A modem connection uses the modem object as the serial port; direct connections use
            // the configured COM port.
            if (connection == EConnections.Modem)
                serialPort = portModem;
            else
                serialPort = port;
            status = "Connecting...";

            try
            {
                serialPort.Open();
            }
            catch (Exception ex)
            {
                status = "Failed connecting: " + ex.Message;
                error = true;
            }

            if (!error)
            {
                status = "Capturing...";
                serialPort.SetCommTimeouts(10, 0, 0, 1000, 0);
                byte[] newData = new byte[1024];

                try
                {
                    // WaitOne(1000) waits up to one second between polls and ends the loop as soon
                    // as cancellation is signalled.
                    do
                    {
                        if (serialPort.KeyPressed())
                        {
                            int cnt;
                            cnt = serialPort.Read(newData);
                            if (cnt > 0)
                            {
                                Trace.WriteLine(Name + ": Receiving data in capture task");
                                // The file is opened and closed for each chunk and named from the
                                // current time, so with OneFilePerDownload each chunk can land in
                                // a different timestamped file.
                                FileStream fsCapture = new FileStream(GetOutputFileName(DateTime.Now), FileMode.Append);
                                BinaryWriter bwCapture = new BinaryWriter(fsCapture);
                                try
                                {
                                    fsCapture.Write(newData, 0, cnt);
                                }
                                finally
                                {
                                    bwCapture.Close();
                                    fsCapture.Close();
                                }
                            }
                        }
                    } while (cancelSignal.WaitOne(1000, false) == false);
                }
                finally
                {
                    // The port is closed even when reading or writing throws, so a later run can
                    // open it again.
                    serialPort.Close();
                }
            }
        }
        /// <summary>
        /// Spins until any earlier capture has cleared captureListener, then listens on portIP's
        /// port on every interface. It serves one client at a time until cancelled. Stopping the
        /// listener from the monitor thread makes AcceptTcpClient throw, which ends the loop
        /// through the SocketException handler.
        /// </summary>
        protected virtual void CaptureTCPIP(DateTime dtScheduled)
        {

            while (captureListener != null)
            {
            }

            captureListener = new TcpListener(IPAddress.Any, portIP.IPPort);

            try
            {
                captureListener.Start();
                while (!IsCanceled)
                {
                    System.Diagnostics.Trace.WriteLine(Name + ": Waiting for connection on which to capture.");
                    if (!error) status = "Waiting for connection...";
                    captureClient = captureListener.AcceptTcpClient();
                    if (captureClient != null)
                    {
                        IPEndPoint clientEndPoint = (IPEndPoint)captureClient.Client.RemoteEndPoint;
                        IPAddress ipaddr = System.Net.IPAddress.Parse(portIP.IPAddress);
                        if (ipaddr.ToString() != "0.0.0.0" && clientEndPoint.Address.ToString() != ipaddr.ToString())
                        {
                            // Don't allow connections from unexpected IP addresses
                            System.Diagnostics.Trace.WriteLine(Name + ": Refusing connection from unexpected IP: " + clientEndPoint.Address.ToString());
                            captureClient.Close();
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine(Name + ": Connecting to capture source: " + clientEndPoint.Address.ToString());
                            // A successful connection clears an earlier failure so that the status
                            // shows the current capture source.
                            error = false;
                            status = "Capturing from " + clientEndPoint.Address.ToString();

                            // We are now connected to a client. Do what we came here to do.
                            CaptureFromClient(captureClient);

                            // Once the client disconnects, its resources are released and the loop
                            // returns to waiting for the next connection.
                            captureClient.GetStream().Close();
                            captureClient.Close();
                            captureClient = null;
                        }
                    }   // if (captureClient != null)
                }
            }
            catch (SocketException ex)
            {
                // A SocketException is expected when cancellation stops the listener, so it counts
                // as an error only if the task was not cancelled.
                System.Diagnostics.Trace.WriteLine(Name + ": Capture server thread stopping.");
                if (!IsCanceled) { error = true; status = ex.Message; }
            }
            catch (Exception ex)
            {
                if (!IsCanceled) { error = true; status = ex.Message; }
            }
            finally
            {
                // Clearing captureListener lets a later CaptureTCPIP call leave its spin, and
                // setting cancelSignal wakes the monitor thread if capture ended without a stop
                // request.
                captureClient?.Close();
                captureListener?.Stop();
                captureListener = null;
                cancelSignal.Set();
            }
        }
        /// <summary>
        /// Appends everything the client sends to a file named once from the connection time, until
        /// Read returns zero because the peer closed. The three-byte prefix check applies to every
        /// chunk that starts with it, not only the first: a 10-byte chunk that begins with it
        /// writes 7 bytes.
        /// </summary>
        protected virtual void CaptureFromClient(TcpClient captureClient)
        {
            FileStream fsCapture = new FileStream(GetOutputFileName(DateTime.Now), FileMode.Append);
            BinaryWriter bwCapture = new BinaryWriter(fsCapture);
            byte[] buffer = new byte[1024];

            NetworkStream clientStream = captureClient.GetStream();

            // Wait for and receive client data...

            try
            {
                int dataCount = clientStream.Read(buffer, 0, buffer.Length);

                while (dataCount != 0)
                {
                    int index = 0;

                    // If we receive the IAC WILL ECHO character at the beginning, we'll assume that we're capturing
                    // a web capture redirector and ignore it:
                    if (dataCount >= 3)
                    {
                        if ((buffer[0] == 0xFF) && (buffer[1] == 0xFB) && (buffer[2] == 0x03))
                        {
                            index = 3;
                        }
                    }

                    fsCapture.Write(buffer, index, dataCount - index);
                    dataCount = clientStream.Read(buffer, 0, buffer.Length);
                }
            }
            catch (SocketException socketEx)
            {
                System.Diagnostics.Trace.WriteLine("SocketException during client capture: " + socketEx.Message);
            }
            finally
            {   // Cleanup:
                bwCapture.Close();
                fsCapture.Close();
            }

            System.Diagnostics.Trace.WriteLine(Name + ": Disconnecting from capture source: " + captureClient.Client.RemoteEndPoint.ToString());
        }   // CaptureFromClient(TcpClient captureClient)
        /// <summary>
        /// Does work only for TCP connections. It blocks until cancelSignal is set, then interrupts
        /// portIP reads, closes the current client and stops the listener, so the capture thread's
        /// blocking Read or AcceptTcpClient returns from another thread.
        /// </summary>
        protected void MonitorForStopThread()
        {
            if (connection != EConnections.Direct && connection != EConnections.Modem)
            {
                // Wait until the main thread calls Stop()
                cancelSignal.WaitOne();
                System.Diagnostics.Trace.WriteLine(Name + ": stopping TCPIP capture thread.");
                // Then call this method in the thread that is running capture so it aborts the capture task
                if (connection != EConnections.Direct && connection != EConnections.Modem)
                    portIP.InterruptRead(true);
                captureClient?.Close();
                // From a thread that's not the capture thread, stop the listener, which would otherwise
                // keep it waiting for a connection AcceptTcpClient().
                if (captureListener != null)
                    captureListener?.Stop();
                captureListener = null;
            }
        }

        /// <summary>
        /// Defaults: download the log over a direct connection, resume SinceLast with a one-hour
        /// span and Limit on, and write a single output file in the default directory named after
        /// the device type. DeviceType is a virtual call here, so the subclass override runs before
        /// the subclass constructor body and cannot rely on that subclass's own fields.
        /// </summary>
        public DeviceTask(ScheduleEntry schedEntry)
            : base(schedEntry)
        {
            action = (int)EDeviceActions.DownloadLog;
            connection = EConnections.Direct;
            localTimeOffset = 0;
            dlType = EDownloadTypes.SinceLast;
            dlSpan = new TimeSpan(1, 0, 0);
            separateDateTime = true;
            dlOutputFile = APRegistry.DefaultDownloadDir + DeviceTypes.GetName(DeviceType) + ".csv";
            localFile = "";
            remoteFile = "";

            requiresLogin = false;
            userName = "";
            password = "";

            limit = true;
            oneFilePerDownload = false;
            delimiter = "-";

            // Serial capture defaults to COM1 without handshaking, while the TCP and modem
            // settings are taken from APRegistry.
            port = new SerialPort("COM1", new HandshakeNone());
            portIP = new SerialPortIP(APRegistry.IPAddress,APRegistry.IPPort, APRegistry.Timeout, APRegistry.RedirectorUserName,APRegistry.RedirectorPassword);
            portModem = new Modem();

            portModem.PortName = APRegistry.ModemPortName;
            portModem.DetailedSettings.BasicSettings.BaudRate = BaudRates.CBR_9600;
            captureListener = null;

        }

        /// <summary>
        /// Runs before stored fields are restored: stored values overwrite these, while data
        /// without requiresLogin keeps login off, and dtLastDownloadTime, which is never stored,
        /// starts at zero.
        /// </summary>
        [OnDeserializing()]
        private void OnDeserializing(StreamingContext sc)
        {
            this.requiresLogin = false;
            this.dtLastDownloadTime = new DateTime(0);
        }

        /// <summary>
        /// Adds nothing after restoration; fields marked NonSerialized, such as captureListener and
        /// captureClient, stay null until a capture creates them.
        /// </summary>
        [OnDeserialized()]
        private void OnDeserialized(StreamingContext context)
        {
        }
    }
}
