using System;
using System.IO;
using System.Threading;

namespace Garvevex.SDR
{
    public class LogConvertException : ApplicationException
    {
        public LogConvertException() : base()
        {
        }

        public LogConvertException(string message) : base(message)
        {
        }

        public LogConvertException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    // This class converts a binary log entry to a CSV log entry...
    public class LogConvert
    {
        // set these before starting
        protected EDeviceTypes deviceType;                              // controls how things are turned out
        protected string inputFileName;                                 // file to convert...
        protected int rightDigits;                                      // number of right digits (for all log entries)
        protected bool secondarySensorEnable;                           // secondary sensor enabled
        protected bool exportToCSV;
        protected string outputFileName;                                // csv log file to export
        protected bool append;                                          // whether to append to the output file
        protected EDownloadContents content;                            // whether to convert data, event, or both
        protected EExportFormats format;                                // whether to convert to a flat or grouped csv file
        protected bool separateDateTime;                                // whether to separate the date and time

        // if this option is set to true, the conversion will put entries in a log entry collection (which the caller can access when the conversion is done)
        protected bool convertToLogEntryCollection;                     // if set to true, the conversion will
        protected LogEntryCollection logEntries;                        // log entry collection to export

        // state variables
        protected bool isConverting;                                    // whether the conversion is performed or not
        protected int currentLogLine;                                   // the current log line to export
        protected int totalLogLines;                                    // the total number of log lines to export
        protected bool error;                                           // an error occured
        protected string errorDescription;                              // description of the error
        protected bool cancel;                                          // to cancel...

        // used during conversion of to flat or group export
        protected DateTime dtLastExport;							    // the time of the last export
        protected string[] groupExport;                                 // the grouped csv entry
        protected bool groupDataToWrite;                                // if there is group export data

        // the thread that does the actual work
        protected Thread t;                                             // a separate thread performs the conversion...


        #region Properties
        public EDeviceTypes DeviceType
        {
            get { return deviceType; }
            set { deviceType = value; }
        }

        public string InputFileName
        {
            get { return inputFileName; }
            set { inputFileName = value; }
        }

        public int RightDigits
        {
            get { return rightDigits; }
            set { rightDigits = value; }
        }

        public bool SecondarySensorEnable
        {
            get { return secondarySensorEnable; }
            set { secondarySensorEnable = value; }
        }

        public bool ExportToCSV
        {
            get { return exportToCSV; }
            set { exportToCSV = value; }
        }

        public string OutputFileName
        {
            get { return outputFileName; }
            set { outputFileName = value; }
        }

        public bool Append
        {
            get { return append; }
            set { append = value; }
        }

        public EDownloadContents Content
        {
            get { return content; }
            set { content = value; }
        }

        public EExportFormats Format
        {
            get { return format; }
            set { format = value; }
        }

        public bool SeparateDateTime
        {
            get { return separateDateTime; }
            set { separateDateTime = value; }
        }

        public bool ConvertToLogEntryCollection
        {
            get { return convertToLogEntryCollection; }
            set { convertToLogEntryCollection = value; }
        }

        public LogEntryCollection LogEntries
        {
            get { return logEntries; }
            set { logEntries = value; }
        }

        public bool IsConverting
        {
            get { return isConverting; }
        }

        public int CurrentLogLine
        {
            get { return currentLogLine; }
        }

        public int TotalLogLines
        {
            get { return totalLogLines; }
        }

        public bool Error
        {
            get { return error; }
        }

        public string ErrorDescription
        {
            get { return errorDescription; }
        }
        #endregion


        #region Public methods
        public void Start()
        {
            InitStateVars();

            // set state to busy
            isConverting = true;

            // Settings must be set before Start, since InitStateVars sizes the group columns from
            // DeviceType and SecondarySensorEnable.
            t = new Thread(new ThreadStart(ConvertThread));
            t.Start();
        }

        /// <summary>
        /// Blocks until the worker thread has seen the cancel flag and finished.
        /// </summary>
        public void Cancel()
        {
            // cancel...
            cancel = true;

            // wait for the conversion to finish
            while(isConverting == true)
            {
                Thread.Sleep(100);
            }
        }
        #endregion


        #region Private / protected methods
        protected void InitStateVars()
        {
            cancel = false;
            isConverting = false;
            currentLogLine = 0;
            totalLogLines = 0;
            error = false;
            errorDescription = "No conversion error.";			// success is default

            // group export variables
            dtLastExport = new DateTime(0);                     // init to the 'minimum' time

            // determine how many columns there are
            int numColumns;
            // Column count must cover the highest slot used by AddEntryToGroupExport: WaterMonitor
            // uses 0 to 9, others 0 to 18 or 0 to 24 with the secondary sensor.
            if(DeviceType == EDeviceTypes.WaterMonitor)
            {
                numColumns = 10;                                // 10 * 3 = 30 (3 columns per result)
            }
            else if(SecondarySensorEnable == false)
            {
                numColumns = 19;
            }
            else
            {
                numColumns = 25;
            }

            groupExport = new string[numColumns];
            for(int i = 0; i < numColumns; i++) 
            {
                groupExport[i] = "";                            // init all strings to blank
            }
            groupDataToWrite = false;                           // clear flag
        }


        /// <summary>
        /// Any exception from Convert is recorded in Error and ErrorDescription instead of escaping
        /// the thread; isConverting is always cleared so Cancel can return.
        /// </summary>
        protected void ConvertThread()
        {
            try
            {
                Convert();
            }
            catch(Exception e)
            {
                error = true;
                errorDescription = e.Message;
            }
            finally
            {
                // mark not running regardless
                isConverting = false;
            }
        }

        protected void Convert()
        {
            // open binary log file
            FileStream fBinaryLogFile = null;
            try
            {
                fBinaryLogFile = new FileStream(inputFileName, FileMode.Open, FileAccess.Read);
            }
            catch(Exception e)
            {
                throw new LogConvertException("Failed opening binary log file: " + e.ToString());
            }

            // open binary log file reader
            BinaryReader reader = new BinaryReader(fBinaryLogFile);

            FileStream fCSVLogFile = null;
            StreamWriter csvWriter = null;
            if(exportToCSV == true)
            {
                // open/create the output file...
                try
                {
                    // Append adds to an existing file; otherwise the file is replaced.
                    fCSVLogFile = new FileStream(this.outputFileName, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Delete);
                }
                catch(Exception)
                {
                    reader.Close();
                    throw new LogConvertException("Failed creating CSV file (the file may be in use.)");
                }

                // open stream writer
                csvWriter = new StreamWriter(fCSVLogFile);
            }

            if(fBinaryLogFile.Length > 0)
            {
                // Trailing bytes short of a full entry are ignored; e.g. a 100-byte file with
                // 32-byte entries gives 3 entries.
                totalLogLines = (int)fBinaryLogFile.Length / LogEntry.SizeOfLogEntry;
                for(int i = 0; i < totalLogLines; i++)
                {
                    // bail out if blown out
                    if(cancel == true)
                        break;

                    // read the binary log entry
                    LogEntry entry;
                    try
                    {
                        entry = new LogEntry(reader.ReadBytes(LogEntry.SizeOfLogEntry), RightDigits);
                    }
                    catch(ApplicationException e)
                    {
                        reader.Close();
                        if(exportToCSV == true)
                        {
                            csvWriter.Close();
                        }
                        throw new LogConvertException(String.Format("Error in log conversion: {0}", e.ToString()));
                    }

                    // convert the binary log entry to the output format...
                    try
                    {
                        if(entry.IsValid == true)
                        {
                            bool write = false;
                            // Debug entries are written whatever content is selected.
                            if((entry.IsDebug == true) || (content == EDownloadContents.Both))
                            {   // log everything
                                write = true;
                            }
                            else if((entry.IsMeasurement == true) && (content == EDownloadContents.Data))
                            {   // log measurements
                                write = true;
                            }
                            else if((entry.IsEvent == true) && (content == EDownloadContents.Events))
                            {   // log events
                                write = true;
                            }

                            if(write == true)
                            {
                                // export to CSV
                                if(exportToCSV == true)
                                {
                                    Export(entry, csvWriter);
                                }

                                // export to log entry collection
                                if(convertToLogEntryCollection == true)
                                {
                                    // add log entry to the collection
                                    this.logEntries.Add(entry);
                                }
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        reader.Close();
                        if(exportToCSV == true)
                        {
                            csvWriter.Close();
                        }
                        throw new LogConvertException("Failed writing to CSV file: " + e.ToString());
                    }
                    // Progress holds the number of processed entries, so it ends at totalLogLines.
                    currentLogLine = i + 1;
                }

                // save the last group line...
                WriteGroupEntry(csvWriter);
            }

            // close the log file
            reader.Close();

            // close CSV log file
            if(exportToCSV == true)
            {
                csvWriter.Close();
            }
        }

        /// <summary>
        /// Grouped export relies on entries arriving in time order: entries sharing a time go on
        /// one row.
        /// </summary>
        protected void Export(LogEntry entry, StreamWriter sw)
        {
            // handle flat export
            if(format == EExportFormats.Flat)
            {
                sw.WriteLine(entry.ToFlatCSV(separateDateTime));
                return;
            }

            // set to true when the entry has been registered into
            // the group csv...
            bool wasLogEntryAdded = false;

            // handle group export
            if(dtLastExport.Ticks == 0 || dtLastExport == entry.Time)
            {   // group into existing csv
                wasLogEntryAdded = AddEntryToGroupExport(entry);
            }
            else
            {	// write existing, and start a new group
                WriteGroupEntry(sw);
                wasLogEntryAdded = AddEntryToGroupExport(entry);
            }

            // advance time
            if(wasLogEntryAdded == true)
            {
                dtLastExport = entry.Time;
            }
        }

        /// <summary>
        /// Places an entry in its group column set (value, units, quality), or appends "name:value"
        /// to the combined column when the type does not belong to this device layout; returns
        /// false when the slot lies beyond the columns.
        /// </summary>
        protected bool AddEntryToGroupExport(LogEntry entry)
        {
            // pegged to be true
            bool wasLogEntryAdded = true;

            // these are for precision 2 values...
            bool combine = false;
            int arraypos = 0;

            // find out where the entry goes
            switch(entry.Type)
            {
                case ELogEntryTypes.WATERLEVEL:
                    arraypos = 0;
                    // combine is set when the type has no dedicated slot for this device, so it
                    // goes to the shared text column.
                    if(DeviceType != EDeviceTypes.WaterMonitor) combine = true;
                    break;
                case ELogEntryTypes.STAGE:
                    arraypos = 0;
                    if(DeviceType != EDeviceTypes.SDR) combine = true;
                    break;
                case ELogEntryTypes.DITCH_LEVEL:
                    arraypos = 0;
                    if(DeviceType != EDeviceTypes.DitchMaster) combine = true;
                    break;
                case ELogEntryTypes.DAILY_WATERLEVEL:
                    arraypos = 3;
                    if(DeviceType != EDeviceTypes.WaterMonitor) combine = true;
                    break;
                case ELogEntryTypes.DISCHARGE:
                    arraypos = 3;
                    if(DeviceType == EDeviceTypes.WaterMonitor) combine = true;
                    break;
                case ELogEntryTypes.DAILY_STAGE:
                    arraypos = 6;
                    if(DeviceType != EDeviceTypes.SDR) combine = true;
                    break;
                case ELogEntryTypes.DAILY_DITCH:
                    arraypos = 6;
                    if(DeviceType != EDeviceTypes.DitchMaster) combine = true;
                    break;
                case ELogEntryTypes.DAILY_VOLUME:
                    arraypos = 9;
                    if(DeviceType == EDeviceTypes.WaterMonitor) combine = true;
                    break;
                case ELogEntryTypes.BATTERY_VOLTAGE:
                    if(DeviceType == EDeviceTypes.WaterMonitor)
                    {
                        arraypos = 6;
                    }
                    else
                    {
                        arraypos = 12;
                    }
                    break;
                case ELogEntryTypes.DAILY_DISCHARGE:
                    arraypos = 15;
                    if(DeviceType == EDeviceTypes.WaterMonitor) combine = true;
                    break;
                case ELogEntryTypes.STAGE_TWO:
                    arraypos = 18;
                    if((DeviceType != EDeviceTypes.SDR) || (this.SecondarySensorEnable == false)) combine = true;
                    break;
                case ELogEntryTypes.CANAL_LEVEL:
                    arraypos = 18;
                    if((DeviceType != EDeviceTypes.DitchMaster) || (this.SecondarySensorEnable == false)) combine = true;
                    break;
                case ELogEntryTypes.DAILY_STAGE_TWO:
                    arraypos = 21;
                    if((DeviceType != EDeviceTypes.SDR) || (this.SecondarySensorEnable == false)) combine = true;
                    break;
                case ELogEntryTypes.DAILY_CANAL:
                    arraypos = 21;
                    if((DeviceType != EDeviceTypes.DitchMaster) || (this.SecondarySensorEnable == false)) combine = true;
                    break;
                default:
                    combine = true;
                    break;
            }
            // The combine slot is the last column: 9 for WaterMonitor, 18 without and 24 with the
            // secondary sensor.
            if(combine == true)
            {
                // send the event to the combine section
                if(DeviceType == EDeviceTypes.WaterMonitor)
                {
                    arraypos = 9;
                }
                else if(this.SecondarySensorEnable == false)
                {
                    arraypos = 18;
                }
                else
                {
                    arraypos = 24;
                }
            }

            // time to check if there is enough room to add
            if(arraypos < this.groupExport.Length)
            {
                // A dedicated slot takes three columns, so arraypos+2 must also be in range; the
                // layouts keep each slot's three columns below the column count.
                if(combine == false)
                {
                    groupExport[arraypos] = entry.Value;					// output the result value..
                    groupExport[arraypos + 1] = entry.Units;				// output its units...
                    groupExport[arraypos + 2] = entry.QualityLong;			// output its quality...
                }
                else
                {   
                    if(groupExport[arraypos].Length == 0)
                    {	// nothing to compare to, so just output the name
                        groupExport[arraypos] = entry.Name;
                    }
                    else
                    {	// put a column before printing the name
                        // Several combined entries in one row are joined with "|", e.g. "A:1|B".
                        groupExport[arraypos] = groupExport[arraypos] + "|" + entry.Name;
                    }

                    // second element
                    if(entry.HasReading())
                    {
                        groupExport[arraypos] = groupExport[arraypos] + ":" + entry.Value;
                    }
                }

                // make it known that there is data to write at the end...
                groupDataToWrite = true;
            }
            else
            {   // no room to add, so the entry is not added...
                wasLogEntryAdded = false;
            }

            return wasLogEntryAdded;
        }

        /// <summary>
        /// Writes the pending group as date, time and all columns, then blanks the columns; does
        /// nothing when no entry was added since the last write.
        /// </summary>
        protected void WriteGroupEntry(StreamWriter sw)
        {
            if(groupDataToWrite == true)
            {
                // write date/time
                sw.Write(String.Format("{0}/{1}/{2}",
                    dtLastExport.Month.ToString("00"),
                    dtLastExport.Day.ToString("00"),
                    dtLastExport.Year.ToString("0000")));

                // write date/time separator
                if(separateDateTime == true)
                {
                    sw.Write(",");
                }
                else
                {
                    sw.Write(" ");
                }

                sw.Write(String.Format("{0}:{1}:{2}",
                    dtLastExport.Hour.ToString("00"),
                    dtLastExport.Minute.ToString("00"),
                    dtLastExport.Second.ToString("00")));

                // write group data
                for(int i = 0; i < groupExport.Length; i++)
                {
                    sw.Write("," + groupExport[i]);
                    groupExport[i] = "";
                }

                // line terminate
                sw.WriteLine();

                // now we are sure should have outputted the data...
                groupDataToWrite = false;
            }
        }
        #endregion


        /// <summary>
        /// Defaults are reset on each construction so callers must set the fields they need.
        /// </summary>
        public LogConvert()
        {
            // reset variables every time (so the user has to set them)
            DeviceType = EDeviceTypes.SDR;

            // user sets these
            inputFileName = "$temp_log.bin";
            exportToCSV = true;
            outputFileName = "log.csv";
            append = false;
            content = EDownloadContents.Data;
            format = EExportFormats.Group;
            separateDateTime = true;

            convertToLogEntryCollection = false;
            logEntries = new LogEntryCollection();

            // set the public init's
            InitStateVars();
        }
    }
}
