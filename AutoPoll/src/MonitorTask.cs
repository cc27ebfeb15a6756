using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Garvevex.Monitor;

namespace AutoPoll
{
    /// <summary>
    /// Base of the monitor-family loggers (Radar, Bubbler, Satlink3/XLink). They are reached over
    /// the same command-line console as the Xpert, so every job is XpertTask's command-line job;
    /// only the device type, the protocol list and the shaping of downloaded data
    /// differ.
    ///
    /// Download content and layout (done here, on the CSV the console sends):
    /// - The console sends one reading a line: date,time,label,value,units,quality. Measurement n
    ///   is logged under the label "Mn" (M1, M2, ...); rows with any other label are events.
    /// - Content 0 keeps every row, 1 keeps the measurement rows, 2 + k keeps measurement M(k+1).
    /// - GroupFormat writes one line per time stamp: date,time and then GetNumGroupFields() value
    ///   columns, column n holding Mn's value at that time (empty when not logged); events and
    ///   measurements above that count are left out.
    /// - IncludeHeader writes a column-name line first, only into an empty or new output file,
    ///   so later downloads keep appending plain rows.
    /// With SeparateDateTime off the date and time form one column, as in XpertTask's download.
    /// </summary>
    [Serializable]
    public abstract class MonitorTask : XpertTask
    {
        protected EProtocols monitorProtocol;
        protected int content;
        protected bool groupFormat;
        protected bool includeHeader;

        // While a download runs, the console's CSV goes to this file first.
        [NonSerialized]
        private string rawFile;

        public override Enum Protocol
        {
            get { return monitorProtocol; }
            set { monitorProtocol = (EProtocols)value; }
        }
        /// <summary>
        /// Index into GetCmdLineDownloadContents().
        /// </summary>
        public int Content
        {
            get { return content; }
            set { content = value; }
        }
        public bool GroupFormat
        {
            get { return groupFormat; }
            set { groupFormat = value; }
        }
        public bool IncludeHeader
        {
            get { return includeHeader; }
            set { includeHeader = value; }
        }

        public virtual object[] GetProtocols()
        {
            return Enum.GetNames(typeof(EProtocols));
        }

        public virtual object[] GetCmdLineDownloadContents()
        {
            var list = new List<object>();
            list.Add("All Data");
            list.Add("All Measurements (No Events)");
            for (int i = 1; i <= GetNumGroupFields(); i++)
                list.Add("Measurement M" + i + " Only");
            return list.ToArray();
        }

        protected virtual int GetNumGroupFields()
        {
            return 16;
        }

        public override string GetOutputFileName(DateTime dtScheduled)
        {
            return rawFile != null ? rawFile : base.GetOutputFileName(dtScheduled);
        }

        protected override void DownloadLog(DateTime dtScheduled)
        {
            string outputFile = GetOutputFileName(dtScheduled);
            rawFile = Path.GetTempFileName();
            try
            {
                DownloadLogUsingCommandLine(dtScheduled);
                if (!IsCanceled && !Error)
                    WriteContent(File.ReadAllLines(rawFile), outputFile);
            }
            finally
            {
                File.Delete(rawFile);
                rawFile = null;
            }
        }

        /// <summary>
        /// Appends the console's rows to outputFile, shaped by Content, GroupFormat and
        /// IncludeHeader.
        /// </summary>
        protected void WriteContent(string[] rows, string outputFile)
        {
            int dateFields = SeparateDateTime ? 2 : 1;
            int numFields = GetNumGroupFields();
            var output = new StringBuilder();
            var times = new List<string>();
            var groups = new Dictionary<string, string[]>();

            foreach (string row in rows)
            {
                string[] f = row.Split(',');
                if (f.Length < dateFields + 2)
                    continue;
                int measurement = MeasurementNumber(f[dateFields]);
                if (content == 1 && measurement == 0)
                    continue;
                if (content >= 2 && measurement != content - 1)
                    continue;

                if (!groupFormat)
                    output.Append(row + "\r\n");
                else if (measurement > 0 && measurement <= numFields)
                {
                    string time = string.Join(",", f, 0, dateFields);
                    if (!groups.ContainsKey(time))
                    {
                        times.Add(time);
                        groups[time] = new string[numFields];
                    }
                    groups[time][measurement - 1] = f[dateFields + 1];
                }
            }
            foreach (string time in times)
                output.Append(time + "," + string.Join(",", groups[time]) + "\r\n");

            if (includeHeader && (!File.Exists(outputFile) || new FileInfo(outputFile).Length == 0))
                output.Insert(0, Header(dateFields, numFields) + "\r\n");
            if (output.Length > 0)
                File.AppendAllText(outputFile, output.ToString(), Encoding.ASCII);
        }

        private string Header(int dateFields, int numFields)
        {
            string header = dateFields == 2 ? "Date,Time" : "Date Time";
            if (!groupFormat)
                return header + ",Label,Value,Units,Quality";
            for (int i = 1; i <= numFields; i++)
                header += ",M" + i;
            return header;
        }

        /// <summary>
        /// n for a label "Mn", else 0 (an event).
        /// </summary>
        private static int MeasurementNumber(string label)
        {
            int n;
            label = label.Trim();
            if (label.Length > 1 && label[0] == 'M' && int.TryParse(label.Substring(1), out n) && n > 0)
                return n;
            return 0;
        }

        public MonitorTask(ScheduleEntry schedEntry)
            : base(schedEntry)
        {
            monitorProtocol = EProtocols.Monitor;
            content = 0;
            groupFormat = false;
            includeHeader = false;
            localFile = "setup.txt";
            remoteFile = "setup.txt";
        }
    }
}
