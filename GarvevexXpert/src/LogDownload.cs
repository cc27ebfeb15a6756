/*
 * Downloads logged records for a time range as CSV and appends them to OutputFile. A GET command
 * carrying the file name and the start and end times is sent. When the device shows its
 * abortable-transfer prompt, YModem receives the data into a temporary file. Only complete lines
 * are kept, the first comma of each line may be turned into a space, and the bytes are appended to
 * the output. If the command prompt comes back instead of the transfer prompt, there is no data to
 * download.
 */
#region

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Garvevex.DeviceActions;
using Garvevex.SerialComm;

#endregion

namespace Garvevex.Xpert
{
    public class LogDownload : DeviceActions.LogDownload
    {
        protected CommandLine cl;
        protected SerialPort port;
        protected YModem ymod;

        public LogDownload(SerialPort port)
        {
            this.port = port;
            cl = new CommandLine(port);
        }

        public override int CurrentPacket
        {
            get { return ymod != null ? ymod.nPacketCount : 0; }
        }

        public override void Cancel()
        {
            base.Cancel();
            if (ymod != null)
            {
                ymod.Abort();
            }
            if (cl != null)
            {
                cl.Cancel = true;
            }
        }

        protected override void Download()
        {
            var strCmd = new StringBuilder("GET");
            // Index 0 is the command prompt, meaning no data, and index 1 is the prompt that comes
            // before the YModem transfer.
            string[] strs = {"\\Flash Disk>", "(press ESC to abort)"};
            if (LogFile.Contains(" "))
                if (LogFile.StartsWith("\""))
                    strCmd.Append(" /CSV /YMODEM /F " + LogFile);
                else
                    strCmd.Append(" /CSV /YMODEM /F \"" + LogFile + '\"');
            else
                strCmd.Append(" /CSV /YMODEM /F " + LogFile);

            // In a custom format, ':' is replaced by the culture's time separator, so a fixed
            // en-US format keeps the command text the same on every machine.
            DateTimeFormatInfo dtfi = new CultureInfo("en-US", false).DateTimeFormat;
            strCmd.Append(StartTime.ToString(" /S MM-dd-yyyy HH:mm:ss", dtfi));
            strCmd.Append(EndTime.ToString(" /E MM-dd-yyyy HH:mm:ss", dtfi));

            int iRet = cl.Command(strCmd.ToString(), strs);
            if (iRet == 1)
            {
                // create a temp file for YMODEM
                string strTemp = Path.GetTempFileName();

                // create a new Ymodem object (from SerialComm.dll)
                ymod = new YModem(port);
                // If Cancel is already set, the receive is skipped, but the temporary file from
                // GetTempFileName still exists and is deleted below.
                if (!cancel && !ymod.ReceiveFile(strTemp))
                {
                    status = "ymodem error: " + ymod.GetYModemError(ymod.GetYModemErrorCode());
                    Trace.WriteLine(status);
                    if (!cancel)
                        error = true;
                }

                // A failed transfer still copies whatever arrived, and status is marked as a
                // partial success.
                if (!cancel && File.Exists(strTemp))
                {
                    if (!error)
                        status = "Copying file...";
                    else
                        status = "Partial success, " + status;

                    Trace.WriteLine(status);
                    var fileStream = new FileStream(strTemp, FileMode.Open);
                    var fileReader = new BinaryReader(fileStream);

                    var binaryBuffer = fileReader.ReadBytes((int)fileStream.Length);
                    fileReader.Close();
                    fileStream.Close();

                    if (binaryBuffer.Length > 0)
                    {
                        // only write up to the last complete line
                        int nLength = binaryBuffer.Length;
                        // Trims the length back to just after the last CR LF, so a cut-off final
                        // row is not written. If the buffer has no CR LF, nothing is written.
                        for (; nLength > 1; nLength--)
                        {
                            // For the 8 bytes 'a,b\r\nc,d' the loop stops at nLength 5, so
                            // 'a,b\r\n' is written and 'c,d' is dropped.
                            if (binaryBuffer[nLength - 2] == 13 && binaryBuffer[nLength - 1] == 10)
                                break;
                        }
                        if (nLength < 2)
                            nLength = 0;

                        if (!SeparateDateTime)
                        {
                            // This takes the Comma separator and replaces it with a space.
                            bool findComma = true;
                            // Only the first comma of each line is replaced: after one is
                            // replaced, the search waits for the next CR LF. For example,
                            // 'd,t,v\r\nd,t,v' becomes 'd t,v\r\nd t,v'. The scan starts at index
                            // 1, so a comma in the very first byte is left alone.
                            for (int nPos = 1; nPos < binaryBuffer.Length; nPos++)
                            {
                                if (findComma)
                                {
                                    if (binaryBuffer[nPos] == 0x2C)
                                    {
                                        binaryBuffer[nPos] = 0x20;
                                        findComma = false;
                                    }
                                }
                                else
                                {
                                    if (binaryBuffer[nPos - 1] == 0x0D && binaryBuffer[nPos] == 0x0A)
                                        findComma = true;
                                }
                            }
                        }

                        // open the log file for appending
                        fileStream = new FileStream(OutputFile, FileMode.Append, FileAccess.Write, FileShare.Delete);
                        // Append mode creates OutputFile if it is missing and writes at its end,
                        // so repeated downloads accumulate in one file.
                        var fileWriter = new BinaryWriter(fileStream);

                        fileWriter.Write(binaryBuffer, 0, nLength);

                        fileWriter.Close();
                    }
                }

                // delete the temp file, also after a cancel
                try
                {
                    // A failed delete is only traced and does not change the result of the
                    // download.
                    File.Delete(strTemp);
                }
                catch
                {
                    Trace.WriteLine("Failed deleting temp file: " + strTemp);
                }

                // Cleared so that CurrentPacket reads 0 again once the transfer is over.
                ymod = null;
            }
            else if (iRet == 0)
            {
                // Getting the command prompt back means the range held no data, which is not
                // treated as an error.
                Trace.WriteLine("No data available for download.");
            }
            else
            {
                // Either the echo failed or neither prompt appeared.
                error = true;
                status = "No response to command";
            }
        }
    }
}
