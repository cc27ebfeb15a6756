using System;
using System.Collections.Generic;
using Garvevex.SCP;
using Garvevex.SerialComm;
using System.Threading;
using System.Diagnostics;
using System.Text;
using System.Globalization;

namespace AutoPoll
{
    /// <summary>
    /// High level commands for ST0 messages used in Garvevex Admin Messaging System (SSAMS)
    /// </summary>
    [Serializable]
    public class ST0
    {
        /// <summary>
        /// ASCII carriage return
        /// </summary>
        [NonSerialized] 
        public const byte CR = 0x0d;

        /// <summary>
        /// ASCII linefeed
        /// </summary>
        [NonSerialized] 
        public const byte LF = 0x0a;

        /// <summary>
        /// ASCII end of transmission
        /// </summary>
        [NonSerialized] 
        public const byte ETX = 0x03;

        /// <summary>
        /// General status of class
        /// </summary>
        public enum EMode { DISCONNECTED, RECEIVING_TX, SENDING_CMD, READY_FOR_CMD };
                  
        // Objects that need to be serialized.
        protected string serverPassword;
        /// <summary>
        /// These file names are serialized; the self-timed file instead belongs to the task.
        /// </summary>
        protected string alarmTxCaptureFile;
        protected string forcedTxCaptureFile;
        protected string commandResponseCaptureFile;
        
        // Session configuration
        protected bool keepAlive;
        /// <summary>
        /// Used only when keepAlive is true; an override set by SetCountdown takes its place.
        /// </summary>
        protected int keepAliveSecs;

        /// <summary>
        /// Not saved with the object; OnDeserialized sets it back to 0.
        /// </summary>
        [NonSerialized] 
        protected int keepAliveSecsOverride;

        /// <summary>
        /// ProcessCommands splits on both CR and LF, so either line ending works.
        /// </summary>
        protected string commandsToSendEveryTime; ///< List of commands to be sent each time in command mode separated by \n
        /// <summary>
        /// List of commands to be sent once separated by \n.  This is commands added while the
        /// server is connected or added in the configuration screen.  The latter are crafted
        /// carefully so they don't result in a disconnect.
        /// </summary>
        [NonSerialized] 
        protected string commandsToSendOnce;
        
        /// <summary>
        /// Grows for the whole life of the object; readers use SessionHistory with a saved index.
        /// </summary>
        [NonSerialized] 
        protected StringBuilder sessionHistory; ///< Every transmission from station is saved here

        // Objects that don't need to be serialized.  OnDeserialized resets these values.

        /// <summary>
        /// As ST0 messages are received, sent, etc. this value is set to
        /// indicate the current station/server state.
        /// </summary>
        [NonSerialized]
        protected EMode mode;

        /// <summary>
        /// Serialize access to this object's properties
        /// </summary>
        [NonSerialized] 
        public object csMode;
        
        /// <summary>
        /// When command mode is entered this is the time in command mode.
        /// </summary>
        [NonSerialized] 
        protected DateTime dtCommandModeStart;
        
        /// <summary>
        /// Current operation in progress
        /// </summary>
        [NonSerialized] 
        protected string status;
        
        /// <summary>
        /// Set to true when a serious error occurs
        /// </summary>
        [NonSerialized] 
        protected bool error;
        
        /// <summary>
        /// Data is transferred into the server from the station via this buffer.
        /// </summary>
        [NonSerialized] 
        protected byte[] buffer;
        
        /// <summary>
        /// Size of most recent message
        /// </summary>
        [NonSerialized] 
        protected int msgLen;
        
        /// <summary>
        /// Most recent session type is saved here.
        /// </summary>
        [NonSerialized] 
        public char sessionType;

        /// <summary>
        /// Station name serving this session.
        /// </summary>
        [NonSerialized] 
        public string stationName;
        
        /// <summary>
        /// This message type.
        /// </summary>
        [NonSerialized] 
        protected char reportType;

        /// <summary>
        /// The data input begins on this message - everything before is header
        /// </summary>
        [NonSerialized] 
        protected int dataIdx;

        /// <summary>
        /// The incoming satellite connection
        /// </summary>
        [NonSerialized] 
        public ICommandLine cl;

        /// <summary>
        /// The AutoPoll task
        /// </summary>
        [NonSerialized]
        protected DeviceTask task;

        /// <summary>
        /// The AutoPoll task
        /// </summary>
        public DeviceTask Task
        {
            get { return task; }
            set { task = value; }
        }

        /// <summary>
        /// Get/set the server password.
        /// </summary>
        public string ServerPassword
        {
            get { return serverPassword; }
            set { serverPassword = value; }
        }
        
        /// <summary>
        /// Get/set the file name that receives self-timed capture files
        /// </summary>
        public string SelfTimedCaptureFile
        {
            // Passes straight through to the task, so it fails if the task is null, for example
            // right after deserialization.
            get { return task.DownloadOutputFile; }
            set { task.DownloadOutputFile = value; }
        }

        /// <summary>
        /// Get/set the file name that receives alarm messages
        /// </summary>
        public string AlarmTxCaptureFile
        {
            get { return alarmTxCaptureFile; }
            set { alarmTxCaptureFile = value; }
        }

        /// <summary>
        /// Get/set the file name that receives forced transmission messages
        /// </summary>
        public string ForcedTxCaptureFile
        {
            get { return forcedTxCaptureFile; }
            set { forcedTxCaptureFile = value; }
        }

        /// <summary>
        /// Get/set the file name that receives command responses
        /// </summary>
        public string CommandResponseCaptureFile
        {
            get { return commandResponseCaptureFile; }
            set { commandResponseCaptureFile = value; }
        }

        /// <summary>
        /// Get/set flag - when true the station stays in command mode for KeepAliveSecs
        /// </summary>
        public bool KeepAlive
        {
            get { return keepAlive; }
            set { keepAlive = value; }
        }

        /// <summary>
        /// Get/set the number of seconds to stay in command mode after sending queued commands.
        /// </summary>
        public int KeepAliveSecs
        {
            get { return keepAliveSecs; }
            set { keepAliveSecs = value; }
        }

        /// <summary>
        /// Get the number of seconds to stay in command mode after sending queued commands.
        /// </summary>
        public int KeepAliveSecsActual
        {
            get 
            { 
                // An override from SetCountdown wins over the configured keep-alive.
                if (keepAliveSecsOverride > 0)
                    return keepAliveSecsOverride;

                if (keepAlive)
                    return keepAliveSecs;

                return 0;
            }
        }

        /// <summary>
        /// Get/set the list of commands to send on each connection.
        /// </summary>
        public string CommandsToSendEveryTime
        {
            get { return commandsToSendEveryTime; }
            set { commandsToSendEveryTime = value; }
        }

        /// <summary>
        /// Get/set the list of commands to send on the next connection.
        /// </summary>
        public string CommandsToSendOnce
        {
            get 
            {
                string cp;
                lock (csMode)
                {
                    cp = commandsToSendOnce;
                }
                return cp; 
            }
            set 
            {
                lock (csMode)
                {
                    commandsToSendOnce = value;
                }
            }
        }

        /// <summary>
        /// Return newly added characters to the session history since idx.  When this
        /// function returns idx will be set to the current length of the history.
        /// </summary>
        /// <returns>new characters in history</returns>
        public string SessionHistory(ref int idx)
        {
            string ret = "";
            lock (sessionHistory)
            {
                // Returns an empty string when idx is at or past the end, and also when idx is
                // negative; idx is left as it was in that case.
                if (idx >= 0 && idx < sessionHistory.Length)
                {
                    ret = sessionHistory.ToString(idx, sessionHistory.Length - idx);
                    // Moves idx to the end so the next call returns only what was added since.
                    idx = sessionHistory.Length;
                }
            }
            return ret;
        }

        /// <summary>
        /// Get the current mode
        /// </summary>
        public EMode Mode
        {
            get { lock (csMode) { return mode; } }
            private set { lock (csMode) { mode = value; } }
        }

        /// <summary>
        /// Get read only count-down timer while in command mode before disconnect happens
        /// </summary>
        public int SecondsTillDisconnect
        {
            get
            {
                int secs = 0;
                lock (csMode)
                {
                    // Mode takes csMode again inside this block; Monitor locks are re-entrant, so
                    // the same thread does not deadlock.
                    if (Mode == ST0.EMode.SENDING_CMD || Mode == ST0.EMode.READY_FOR_CMD)
                        secs = KeepAliveSecsActual - (int)(DateTime.Now - dtCommandModeStart).TotalSeconds;
                }
                // The count never goes below zero after the keep-alive window runs out.
                if (secs < 0) secs = 0;
                return secs;
            }
        }

        /// <summary>
        /// Returns true when there is an error in the last receive or send
        /// </summary>
        public bool Error { get { return error; } }

        /// <summary>
        /// Returns a string that describes the last error or the current work in progress
        /// </summary>
        public string Status { get { return status; } }

        /// <summary>
        /// Display countdown for X seconds, until command mode is initiated.
        /// </summary>
        /// <param name="seconds">seconds to countdown from</param>
        public void SetCountdown(int seconds)
        {
            keepAliveSecsOverride = seconds;
            // Subtracting and then adding the same span gives DateTime.Now, so the countdown
            // starts now and runs for the given seconds.
            dtCommandModeStart = (DateTime.Now - TimeSpan.FromSeconds(seconds)) + TimeSpan.FromSeconds(seconds);
        }

        /// <summary>
        /// Receive a ST0 message, processing it as a server
        /// </summary>
        /// <param name="cl">serial connection</param>
        public void Run(ICommandLine cl)
        {
            this.cl = cl;
            error = false;

            // The station has initiated contact
            Mode = EMode.RECEIVING_TX;
            // Each step runs only if the one before it passed, and each failing step sets status
            // and error itself.
            if (LoadBuffer())
                if (CheckCRC())
                    if (ValidateHeader())
                        if (SaveData())
                        {
                            // True when there is any reason to log in: commands to send, or a
                            // keep-alive window.
                            bool loginNeeded =
                                commandsToSendEveryTime.Length > 0 ||
                                commandsToSendOnce.Length > 0 ||
                                (keepAlive && keepAliveSecs > 0) ||
                                keepAliveSecsOverride > 0;

                            if (loginNeeded && !Task.IsCanceled)
                            {
                                // Login needs a report saved with no error first, and no cancel.
                                if (Login()) // On login success the server is in command mode
                                {
                                    Mode = EMode.SENDING_CMD;
                                    // The standing commands go before the one-time queue.
                                    SendCommandsToSendEveryTime();
                                    SendCommandsToSendOnce();
                                    Mode = EMode.READY_FOR_CMD;
                                    EnterCommandMode();
                                }
                            }
                            else if (sessionType == '1') // Send acknowledgment on outbound connects
                                try { cl.Output("\r"); }
                                catch { error = true; status = "Lost connection while sending acknowledge to client"; }
                        }

            // Disconnect after receiving message or keepalive
            Mode = EMode.DISCONNECTED;
            // A cancel replaces any error with the status "Canceled".
            if (Task.IsCanceled)
            {
                error = false;
                status = "Canceled";
            }
            else if (!error)
                status = "Disconnected";
            else
                Trace.WriteLine(status);
        }

        /// <summary>
        /// Receive the ST0 message
        /// </summary>
        /// <returns>true on success</returns>
        protected bool LoadBuffer()
        {
            status = "Receiving transmission";
            Trace.WriteLine(string.Format("{0}: read total timeout={1}ms, read interval timeout={2}ms", Task.Name, cl.Port.DetailedSettings.ReadTotalTimeoutConstant, cl.Port.DetailedSettings.ReadIntervalTimeout));
            bool success = false;
            try
            {
                // A single read; the message must end in ETX, CR and two bytes, so ETX sits 4
                // bytes from the end.
                int i = cl.Port.Read(buffer);
                msgLen = i;
                // Reads of 4 bytes or fewer always fail.
                if(i > 4)
                    success = buffer[i - 4] == ETX;
                if(!success)
                    Trace.WriteLine(string.Format("{0}: load buffer failed due to missing ETX in {1} bytes read", Task.Name, i));
            }
            catch (Exception e)
            {
                error = true;
                status = e.Message;
            }
            return success;
        }

        /// <summary>
        /// The ST0 message validation.
        /// </summary>
        /// <returns>true on success</returns>
        protected bool CheckCRC()
        {
            status = "Checking CRC";
            // Compute crc at local station
            UInt16 computed = 0;

            // Message contents included in computation
            for (int i = 0; i < msgLen - 3; i++)
                CRC16.CRCByte(ref computed, buffer[i]);

            // Server password included in computation
            for (int i = 0; i < ServerPassword.Length; i++)
                CRC16.CRCByte(ref computed, Convert.ToByte(ServerPassword[i]));

            // Extract CRC from message
            UInt16 received = 69;
            byte[] pseudoBinary = new byte[3];
            // The last 3 bytes are the received CRC in pseudobinary.
            for (int i = 0; i < 3; i++)
                pseudoBinary[i] = buffer[msgLen - 3 + i];
            received = (UInt16)DecodePseudobinary(pseudoBinary);
            if (received != computed)
            {
                error = true;
                status = "CRC check failure. Is server password correct?";
            }

            return computed == received;
        }

        /// <summary>
        /// Decode the number from pseudobinary encoding
        /// </summary>
        /// <param name="buf">input buffer</param>
        /// <returns>signed decoded</returns>
        protected int DecodePseudobinary(byte[] buf)
        {
            // Not required by this function, but allow LI-PB1 and LI-PB2
            // encoded numbers to be processed.
            if (buf.Length > 0 && buf.Length <= 3)
            {
                int number = 0;
                byte x = 0;

                int i;
                for (i = 0; i < buf.Length; i++)
                {
                    // Each character holds 6 bits taken from its value minus '@'; '?' (0x3f) is
                    // taken as it is.
                    if (buf[i] != 0x3f)
                        x = (byte)(buf[i] - '@');
                    else
                        x = buf[i];
                    // With a 6-bit mask, '@' (0x40) decodes to 0 and 'A' to 1.
                    x &= 0x3f;

                    // Big-endian: the first character gives the highest 6 bits. "AB@" gives
                    // (1<<12)|(2<<6)|0 = 4224.
                    number <<= 6;       /* Shift Left 6 Bits */
                    number |= x;        /* Store 6 Bits */
                }

                // The sign bit is in the bit 6 from the left. 
                // Create a sign extension and OR it with the number.
                int signExtension = -32 << (6 * (buf.Length - 1));
                if ((number & signExtension) != 0)
                {
                    // Negative values are two's complement within 6·n bits, so this recovers the
                    // magnitude and negates it.
                    number = ~number;
                    number &= (~signExtension);
                    number++;
                    number = -number;
                }

                return number;
            }
            // Any length other than 1 to 3 throws.
            throw (new Exception("Decode pseudobinary buffer must be 1, 2, or 3 chars"));
        }

        /// <summary>
        /// Validate specific to certain message types.
        /// </summary>
        /// <returns>true on success</returns>
        protected bool ValidateHeader()
        {
            status = "Validating header";
            bool success = false;
            reportType = ' ';
            // Byte 0 is the session type, '0' or '1'. The station name starts at byte 2, so byte 1
            // is skipped.
            sessionType = Convert.ToChar(buffer[0]);
            if (sessionType == '0' || sessionType == '1')
            {
                // All reports should contain the station name
                dataIdx = 2;
                StringBuilder sb = new StringBuilder();
                // The byte is read before the bound is checked, so a message with no CR after the
                // name is bounded only by the buffer size, not by msgLen.
                while (buffer[dataIdx] != CR && dataIdx < msgLen) // Station name up to but not including carriage return
                    sb.Append(Convert.ToChar(buffer[dataIdx++]));
                stationName = sb.ToString();
            
                dataIdx++; // Eat the CR

                // The report-type character and its CR must be followed by more than 4 bytes.
                if (dataIdx + 6 < msgLen)
                {
                    reportType = Convert.ToChar(buffer[dataIdx++]);
                    if (buffer[dataIdx++] == CR)
                        success = true;
                }
            }
            if (!success)
            {
                error = true;
                status = "Received data not formatted for Hydromet Cloud";
            }

            return success;
        }

        /// <summary>
        /// Switch on the message type and save to the appropriate capture file
        /// </summary>
        /// <returns>true on success</returns>
        protected bool SaveData()
        {
            status = "Saving data";
            System.IO.FileStream fOut = null;
            try
            {
                byte[] prefix = new byte[] { };

                // The rest of the data belongs to us in the buffer.
                int dataLength = msgLen - dataIdx - 4; /* Chop CRC,ETX and trailing CR */

                if (dataLength > 0)
                {
                    string fileName = "";
                    // Types 0 and 1 go to the self-timed file, 2 and 4 to the alarm file, and 8 to
                    // the forced file. Any other type is accepted but not saved.
                    if (reportType == '0' || reportType == '1')
                        fileName = task.GetOutputFileName(DateTime.Now, SelfTimedCaptureFile);
                    else if (reportType == '2' || reportType == '4')
                    {
                        fileName = task.GetOutputFileName(DateTime.Now, AlarmTxCaptureFile);
                        // The en-US culture keeps the timestamp format the same whatever the
                        // machine's locale.
                        DateTimeFormatInfo dtfi = new CultureInfo("en-US", false).DateTimeFormat;
                        string alarm = "<--- " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss - ", dtfi) + (reportType == '2' ? "Entering Alarm" : "Exiting Alarm") + " --->\r\n";
                        prefix = System.Text.Encoding.ASCII.GetBytes(alarm);
                    }
                    else if (reportType == '8')
                    {
                        fileName = task.GetOutputFileName(DateTime.Now, ForcedTxCaptureFile);
                        DateTimeFormatInfo dtfi = new CultureInfo("en-US", false).DateTimeFormat;
                        string alarm = "<--- " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss - ", dtfi) + "Forced Transmission --->\r\n";
                        prefix = System.Text.Encoding.ASCII.GetBytes(alarm);
                    }

                    if (fileName.Length > 0)
                    {
                        Trace.WriteLine("Saving report type '" + reportType + "' to " + fileName.ToString());
                        // Opened in append mode, so each report adds to the file; the file is
                        // created if it is missing.
                        fOut = new System.IO.FileStream(fileName, System.IO.FileMode.Append);
                        fOut.Write(prefix, 0, prefix.Length);
                        fOut.Write(buffer, dataIdx, dataLength);

                        // Avoid running capture files together
                        if (dataLength >= 2 &&
                            buffer[dataIdx + dataLength - 2] != CR &&
                            buffer[dataIdx + dataLength - 1] != CR)
                        {
                            byte[] endData = System.Text.Encoding.ASCII.GetBytes("\r\n");
                            fOut.Write(endData, 0, endData.Length);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                error = true;
                status = e.Message;
            }
            finally
            {
                fOut?.Close();
            }
            return !error;
        }

        /// <summary>
        /// Login the monitor if necessary.  Upon success the station is ready to receive commands.
        /// </summary>
        /// <returns>true on success</returns>
        protected bool Login()
        {
            bool success = false;
            status = "Logging in";
            try
            {
                // Without a login requirement, an empty user name and password are still sent.
                if(Task.RequiresLogin)
                    cl.CommandNoResponse("!login=" + Task.UserName + "," + Task.Password);
                else
                    cl.CommandNoResponse("!login=,"); // empty user name and password for MCS5 v1.06 and higher

                byte[] buffer = new byte[256];
                int i = cl.Port.Read(buffer);
                if (i > 0)
                {
                    // The reply must end in ETX; a lone ETX counts as success.
                    if (buffer[i - 1] == ETX)
                    {
                        if (i == 1)
                            success = true;
                        else if (System.Text.Encoding.ASCII.GetString(buffer, 0, i - 1).Contains("Logged In"))
                            success = true;
                        else if (System.Text.Encoding.ASCII.GetString(buffer, 0, i - 1).Contains("Password Disabled"))
                            success = true;
                        else
                        {
                            status = "Login error: failed to login";
                            Trace.WriteLine("Login response: " + System.Text.Encoding.ASCII.GetString(buffer, 0, i));
                        }
                    }
                    else 
                        status = "Login error: response terminated with 0x" + buffer[i - 1].ToString("x2");
                }
                else
                    status = "Login error: no response to login";
            }
            catch
            {
                // Any exception is reported with this message, even when it happens during login.
                status = "Lost connection while sending queued command";
            }
            if (!success) error = true;
            return success;
        }
        
        /// <summary>
        /// Command mode - send commands in the queue
        /// </summary>
        protected void SendCommandsToSendEveryTime()
        {
            ProcessCommands(CommandsToSendEveryTime);
        }

        /// <summary>
        /// Command mode - send commands in the queue
        /// </summary>
        protected void SendCommandsToSendOnce()
        {
            string cmds = "";
            // The queue is taken and cleared under the lock, so commands added while this runs
            // wait for the next pass.
            lock (csMode)
            {
                cmds = commandsToSendOnce;
                commandsToSendOnce = "";
            }
            ProcessCommands(cmds);
        }

        /// <summary>
        /// Command mode - process list of commands
        /// </summary>
        /// <param name="commands">list of commands</param>
        protected void ProcessCommands(string commands)
        {
            // Process commands wth commands separated by cr+lf
            foreach (string s in commands.Split(new char[] { '\r', '\n' }))
            {
                // A cancel stops the commands left in the list.
                if (Task.IsCanceled)
                    break;

                // Skip empties
                if (s.Length == 0)
                    continue;

                // Add exclamation point that prefaces commands
                StringBuilder cmd = new StringBuilder(s);
                // A '!' is added when a command does not start with one.
                if (!s.StartsWith("!"))
                    cmd.Insert(0, "!");

                ProcessCommand(cmd.ToString());
            }
        }

        /// <summary>
        /// Command mode - send a command if the queue isn't empty.
        /// </summary>
        protected void ProcessCommand(string cmd)
        {

            // The display text is cut to 20 characters, with "..." added when cut.
            string cmdForDisplay = cmd.Substring(0, Math.Min(20, cmd.Length));
            if (cmdForDisplay.Length < cmd.Length) cmdForDisplay += "...";
            cmdForDisplay = "\"" + cmdForDisplay + "\"";
            System.IO.FileStream fOut = null;
            
            try
            {
                // Process commands until empty
                status = "Sending command " + cmdForDisplay;

                // Save the command sent to the command response capture file
                DateTimeFormatInfo dtfi = new CultureInfo("en-US", false).DateTimeFormat;
                string header = "<--- " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", dtfi) + " --->\r\n";
                byte[] buf = System.Text.Encoding.ASCII.GetBytes(header);
                fOut = new System.IO.FileStream(CommandResponseCaptureFile, System.IO.FileMode.Append);
                fOut.Write(buf, 0, buf.Length);
                buf = System.Text.Encoding.ASCII.GetBytes(cmd + "\r\n");
                fOut.Write(buf, 0, buf.Length);

                // Track all cliet responses
                lock (sessionHistory)
                    sessionHistory.Append(cmd + "\r\n");

                // The command is written to the capture file and history before it is sent, so it
                // is recorded even if sending fails.
                cl.CommandNoResponse(cmd); // no timeout

                // Read the response
                int numBytes = 0;
                int stopIdx = -1;
                // Reads until ETX is seen, a read returns 0, or the task is canceled.
                while (!Task.IsCanceled && (numBytes = cl.Port.Read(buffer)) > 0)
                {
                    status = "Receiving response";
                    // Only the bytes read this time are searched, so stale bytes in the buffer are
                    // never matched.
                    stopIdx = Array.IndexOf<byte>(buffer, ETX, 0, numBytes);

                    // If we see an etx, trim anything past the etx
                    if (stopIdx >= 0 && stopIdx < numBytes)
                        numBytes = stopIdx;
                    fOut.Write(buffer, 0, numBytes);
                    
                    // Track all client responses
                    lock (sessionHistory)
                        sessionHistory.Append(System.Text.Encoding.ASCII.GetString(buffer, 0, numBytes) + "\r\n");

                    // If we saw the stop index, read is done.
                    if (stopIdx >= 0) break;
                }

                // Ending without an ETX, including on a cancel, is treated as a timeout.
                if (stopIdx == -1)
                {
                    error = true;
                    status = "Timeout receiving response";
                    // The status is ASCII, so the byte count matches status.Length.
                    fOut.Write(System.Text.Encoding.ASCII.GetBytes(status), 0, status.Length);
                }
                else
                    status = "Processed " + cmdForDisplay;
                fOut.Write(System.Text.Encoding.ASCII.GetBytes("\r\n"), 0, 2);
            }
            catch (Exception e)
            {
                error = true;
                status = e.Message;
            }
            finally
            {
                fOut?.Close();
            }
        }

        /// <summary>
        /// The station is ready to accept commands and will remain in command mode until the
        /// keep alive timeout expires.
        /// </summary>
        protected void EnterCommandMode()
        {
            if (!Task.IsCanceled && cl.Port.IsOpen)
            {
                // The keep-alive window starts after the queued commands have been sent.
                dtCommandModeStart = DateTime.Now;

                // Polls about once a second for commands added from elsewhere while the window is
                // open.
                while (!Task.IsCanceled && cl.Port.IsOpen && (DateTime.Now - dtCommandModeStart).TotalSeconds < KeepAliveSecsActual)
                {
                    status = "Ready for command";
                    Mode = EMode.READY_FOR_CMD;

                    // Wait for queued commands to arrive up to keepalive seconds 
                    string cmds = "";
                    lock (csMode)
                    {
                        cmds = commandsToSendOnce;
                        commandsToSendOnce = "";
                    }

                    // Process commands until queue is empty or connection is lost
                    if (cmds.Length > 0)
                    {
                        Mode = EMode.SENDING_CMD;
                        ProcessCommands(cmds);
                    }
                    else
                        Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ST0(DeviceTask task)
        {
            // Persistant
            serverPassword = "";
            // Default file names come from the download folder and the device type name.
            alarmTxCaptureFile = APRegistry.DefaultDownloadDir + DeviceTypes.GetName(task.DeviceType) + "Alarms.txt";
            forcedTxCaptureFile = APRegistry.DefaultDownloadDir + DeviceTypes.GetName(task.DeviceType) + "Forced.txt";
            commandResponseCaptureFile = APRegistry.DefaultDownloadDir + DeviceTypes.GetName(task.DeviceType) + "Commands.txt";
            keepAlive = false; 
            // Keep-alive is off by default; 2 seconds applies only once KeepAlive is turned on.
            keepAliveSecs = 2;
            commandsToSendEveryTime = "";

            // Non-persistant
            commandsToSendOnce = "";
            sessionHistory = new StringBuilder();
            mode = EMode.DISCONNECTED;
            csMode = new object();
            status = "";
            error = false;
            // 32 KB holds one station report; a longer report would not fit in one read.
            buffer = new byte[32 * 1024];
            sessionType = ' ';
            stationName = "";
            reportType = ' ';
            cl = null;
            // The task is not serialized; the owner must assign Task after deserialization.
            this.task = task;
        }

        /// <summary>
        /// The serialization service calls this when the object is deserialized.
        /// This is designed for deserialization of the DitchMasterTask
        /// </summary>
        /// <param name="context"></param>
        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            // Non-persistant
            keepAliveSecsOverride = 0;
            // These fields are skipped by serialization and would otherwise be null or zero, which
            // would break the locks and the reads.
            commandsToSendOnce = "";
            sessionHistory = new StringBuilder();
            mode = EMode.DISCONNECTED;
            csMode = new object();
            status = "";
            error = false;
            buffer = new byte[32 * 1024];
            sessionType = ' ';
            stationName = "";
            reportType = ' ';
            cl = null;
            // The task is cleared here; anything that uses Task or SelfTimedCaptureFile fails
            // until it is set again.
            task = null;
        }
    }
}
