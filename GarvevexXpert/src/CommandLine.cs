/*
 * Drives a text command-line session over a serial port. Each command is written with a trailing
 * carriage return and its echo is checked, then the reply is read until a terminator or an
 * expected string appears. Command, CommandNoResponse and CommandPassword all discard pending
 * input, send, and call ReadEcho, and Command then continues with ReadResponse or WaitFor. Login
 * chains these calls to reach the command prompt from whichever prompt the device is showing, and
 * the recording methods wrap single commands in a longer read timeout. The Cancel flag is shared
 * by every read loop and ends them early.
 */
#region

using System;
using System.Diagnostics;
using System.Text;
using Garvevex.SerialComm;

#endregion

namespace Garvevex.Xpert
{
    public class CommandLine : ICommandLine
    {
        /// <summary>
        /// Prompt text that Login and CommandPassword look for to tell that the session has reached
        /// the command prompt.
        /// </summary>
        protected readonly string commandPrompt = "\\Flash Disk>";
        /// <summary>
        /// All text goes out and comes in as ASCII, and characters outside that range are sent as
        /// '?'.
        /// </summary>
        protected Encoding enc = Encoding.ASCII;
        protected readonly string loginPrompt = "Login user: ";
        protected readonly string passwordPrompt = "Password: ";

        protected SerialPort port;

        /// <summary>
        /// With empty credentials, Login sends bare carriage returns at the login and password
        /// prompts.
        /// </summary>
        public CommandLine(SerialPort port)
        {
            Initialize(port, "", "");
        }

        public CommandLine(SerialPort port, string userName, string password)
        {
            Initialize(port, userName, password);
        }

        public SerialPort Port
        {
            get { return port; }
            set { port = value; }
        }

        #region ICommandLine Members

        /// <summary>
        /// Every read loop checks this flag between reads, and ReadResponse reports success once it
        /// is set.
        /// </summary>
        public bool Cancel { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        #endregion

        #region ICommandLine Members

        public string LoginPrompt
        {
            get { return loginPrompt; }
        }

        public void Output(string str)
        {
            Trace.WriteLine("Output: " + str.TrimEnd());
            port.Write(enc.GetBytes(str));
        }

        /// <summary>
        /// Writes the same bytes as Output but leaves the text itself out of the trace.
        /// </summary>
        public void OutputNoTrace(string str)
        {
            Trace.WriteLine("OutputNoTrace");
            port.Write(enc.GetBytes(str));
        }

        public bool CommandNoResponse(string strCmd)
        {
            // Discarding stale input first keeps the echo check from matching output left over
            // from earlier commands.
            port.FlushInput();
            Output(strCmd + '\r');

            return ReadEcho(strCmd);
        }

        /// <summary>
        /// Makes a single Read into a buffer sized for the command plus CR LF, then checks that the
        /// text read contains the command. An echo that arrives split across reads fails the check.
        /// Commands starting with '!' and the empty string are not checked and count as echoed.
        /// </summary>
        public bool ReadEcho(string strCmd)
        {
            bool bEchoed = true;

            // unless we're sending a breakout prefix or empty string
            // Note: this is checking string value, not the current state of the login
            if (!strCmd.StartsWith("!") && strCmd.Length > 0)
            {
                var strResp = new StringBuilder(strCmd.Length + 2);
                var readBuf = new byte[strCmd.Length + 2];
                int nRead = port.Read(readBuf);
                if (nRead > 0)
                    strResp.Append(enc.GetString(readBuf, 0, nRead));

                // change this to contains from equals so garbage can be overcome
                bEchoed = strResp.ToString().Contains(strCmd);

                if (bEchoed)
                    Trace.WriteLine("ReadEcho: " + strResp);
                else
                    Trace.WriteLine("ReadEcho failed, read: " + strResp);
            }

            return bEchoed;
        }

        public bool Command(string strCmd)
        {
            string resp = "";
            return Command(strCmd, ref resp);
        }

        /// <summary>
        /// Returns true only when the echo matches and ReadResponse then finds an end of reply.
        /// strResp is filled by ReadResponse, which runs only after a good echo.
        /// </summary>
        public bool Command(string strCmd, ref string strResp)
        {
            bool retVal = false;

            port.FlushInput();

            Output(strCmd + '\r');

            if (ReadEcho(strCmd) && ReadResponse(ref strResp))
            {
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Reads in chunks of up to 1024 bytes until the reply ends. It ends on a trailing 0x03
        /// byte (which is dropped), on CR LF plus the command prompt (which is removed), or on the
        /// login or password prompt (which is kept). A Read that returns nothing ends the loop
        /// unfinished, giving false unless Cancel is set.
        /// </summary>
        public bool ReadResponse(ref string response)
        {
            var respBuf = new StringBuilder();
            var readBuf = new byte[1024];
            bool bRespComplete = false;

            int nRead;
            do
            {
                nRead = port.Read(readBuf);
                if (nRead > 0)
                {
                    // Only the last byte of each chunk is tested, so a 0x03 in the middle of a
                    // chunk stays in the text.
                    if (readBuf[nRead - 1] == 0x03) //\x03 \ ^c
                    {
                        nRead--;
                        bRespComplete = true;
                    }

                    respBuf.Append(enc.GetString(readBuf, 0, nRead));

                    // attempt to remove old xpert reply to command
                    if (!bRespComplete && respBuf.ToString().EndsWith("\r\n\\Flash Disk>"))
                    {
                        // The 14 characters are the CR LF plus the 12-character prompt, so the
                        // prompt is stripped from the reply.
                        respBuf.Remove(respBuf.Length - 14, 14);
                        bRespComplete = true;
                    }

                    if (!bRespComplete && respBuf.ToString().EndsWith(loginPrompt))
                    {
                        bRespComplete = true;
                    }

                    if (!bRespComplete && respBuf.ToString().EndsWith(passwordPrompt))
                    {
                        bRespComplete = true;
                    }
                }
            } while (!Cancel && !bRespComplete && nRead > 0);

            response = respBuf.ToString();
            if (!Cancel)
            {
                if (bRespComplete)
                    Trace.WriteLine("Response: " + respBuf);
            }

            return Cancel || bRespComplete;
        }

        /// <summary>
        /// Returns the index of the first entry of strs, in array order, found anywhere in all the
        /// text read so far. With strs {A, B} and text that contains both, it returns 0. It returns
        /// -1 when a Read returns nothing, when Cancel is set, or when a chunk ends in 0x03 before
        /// any match; the strings are not checked against that last chunk.
        /// </summary>
        public int WaitFor(string[] strs)
        {
            var resp = new StringBuilder();
            var readBuf = new byte[1024];
            bool bRespComplete = false;
            int nRead = 0;
            int iRes = -1;

            do
            {
                nRead = port.Read(readBuf);
                if (nRead > 0)
                {
                    if (readBuf[nRead - 1] == 0x03) //\x03 \ ^c
                    {
                        nRead--;
                        bRespComplete = true;
                    }

                    resp.Append(enc.GetString(readBuf, 0, nRead));

                    for (int i = 0; i < strs.Length && !bRespComplete; i++)
                    {
                        if (resp.ToString().Contains(strs[i]))
                        {
                            iRes = i;
                            bRespComplete = true;
                        }
                    }
                }
            } while (!Cancel && !bRespComplete && nRead > 0);

            if (!Cancel)
            {
                if (bRespComplete)
                    Trace.WriteLine("Response: " + resp);
            }

            return iRes;
        }

        /// <summary>
        /// Treats the single expected text as a one-entry WaitFor list, so the result is true only
        /// when that text appears after a good echo.
        /// </summary>
        public bool Command(string strCmd, string strResp)
        {
            bool retVal = false;
            var resps = new[] {strResp};

            port.FlushInput();
            Output(strCmd + '\r');

            if (ReadEcho(strCmd))
            {
               retVal = (WaitFor(resps) == 0);
            }

            return retVal;
        }

        /// <summary>
        /// A result of -1 covers both a failed echo and none of the expected texts being seen.
        /// </summary>
        public int Command(string strCmd, string[] strResps)
        {
            int iRet = -1;

            port.FlushInput();
            Output(strCmd + '\r');

            if (ReadEcho(strCmd))
            {
                iRet = WaitFor(strResps);
            }

            return iRet;
        }

        /// <summary>
        /// Sends an empty line, with no echo check, to learn which of the three prompts is showing.
        /// At index 1, the login prompt, it sends UserName and expects the password prompt (index
        /// 2), then sends Password. At index 2 it sends Password directly. At index 0 the session
        /// is already at the command prompt and the result is true. Any other outcome returns
        /// false, including a username reply that does not lead to the password prompt.
        /// </summary>
        public bool Login()
        {
            int iRet = -1;
            string[] strs = {commandPrompt, loginPrompt, passwordPrompt};

            // return to prompt
            iRet = Command("", strs);
            if (iRet == 1 && !Cancel)
            {
                if (Command(UserName, strs) == 2)
                    return CommandPassword(Password);
            }
            else if (iRet == 2 && !Cancel)
            {
                return CommandPassword(Password);
            }

            return (iRet == 0); // back to the command prompt
        }

        /// <summary>
        /// Writes the password straight to the port so it never reaches the trace, then expects the
        /// echo as one '*' per character; a 5-character password must echo as '*****'. Returns true
        /// only if WaitFor finds the command prompt (index 0).
        /// </summary>
        public bool CommandPassword(string password)
        {
            bool retVal = false;
            var pwstrbuff = new StringBuilder();
            foreach (char c in password)
                pwstrbuff.Append('*');

            port.FlushInput();

            Trace.WriteLine("Outputting: <password>");
            port.Write(enc.GetBytes(password + '\r'));
            if (ReadEcho(pwstrbuff.ToString()))
            {
                retVal = (WaitFor(new[] {commandPrompt, loginPrompt}) == 0);
            }

            return retVal;
        }

        /// <summary>
        /// Raises the read total timeout constant to 90000 for this one command and then puts the
        /// saved value back. UpdateCommTimeouts is called after each change to apply it.
        /// </summary>
        public bool StartRecording()
        {
            uint saveTimeout = port.DetailedSettings.ReadTotalTimeoutConstant;
            port.DetailedSettings.ReadTotalTimeoutConstant = 90000;
            port.UpdateCommTimeouts();
            bool result = Command("recording on", "Recording is ON");
            port.DetailedSettings.ReadTotalTimeoutConstant = saveTimeout;
            port.UpdateCommTimeouts();
            return result;
        }

        public bool StopRecording()
        {
            uint saveTimeout = port.DetailedSettings.ReadTotalTimeoutConstant;
            port.DetailedSettings.ReadTotalTimeoutConstant = 90000;
            port.UpdateCommTimeouts();
            bool result = Command("recording off", "Recording is OFF");
            port.DetailedSettings.ReadTotalTimeoutConstant = saveTimeout;
            port.UpdateCommTimeouts();
            return result;
        }

        /// <summary>
        /// Both commands always run, and the result is true only when both succeed.
        /// </summary>
        public bool RestartRecording()
        {
            bool stopped = StopRecording();
            bool started = StartRecording();
            return stopped ? started : false;
        }

        #endregion

        /// <summary>
        /// IP and modem ports keep their current read total timeout constant within the first set
        /// of values, and every other port gets fixed values. The exact type is compared, so
        /// subclasses of those two types take the else branch. Cancel is cleared so a new session
        /// starts out uncancelled.
        /// </summary>
        protected void Initialize(SerialPort port, string userName, string password)
        {
            this.port = port;
            if (port.GetType() == typeof (SerialPortIP) || port.GetType() == typeof (Modem))
                port.SetCommTimeouts(1000, port.DetailedSettings.ReadTotalTimeoutConstant, 1, 10000, 0);
            else
                port.SetCommTimeouts(200, 15000, 1, 3000, 0);

            Cancel = false;
            this.UserName = userName;
            this.Password = password;
        }
    }
}
