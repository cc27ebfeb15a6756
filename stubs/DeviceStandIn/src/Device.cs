// Stand-in for the field data loggers: not a rebuilt device, only a plain emulation that answers
// AutoPoll's protocols on this machine from a data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DeviceStandIn
{
    /// <summary>
    /// One emulated logger: its data folder (log.csv with its readings, the setup and other files
    /// it serves and stores), its clock (an offset from this machine's clock) and its state.
    /// log.csv holds one reading a line: MM/dd/yyyy,HH:mm:ss,label,value,units,quality.
    /// </summary>
    public class Device
    {
        public static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private readonly object sync = new object();
        private TimeSpan clockOffset;

        public Device(string kind, string folder)
        {
            Kind = kind;
            Folder = folder;
            Password = "";
            UserName = "";
            DeviceID = 1;
            Recording = true;
            Directory.CreateDirectory(folder);
        }

        public string Kind { get; private set; }
        public string Folder { get; private set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int DeviceID { get; set; }
        public bool Recording { get; set; }
        public int Reboots { get; set; }

        public DateTime Now
        {
            get { lock (sync) return DateTime.Now + clockOffset; }
        }

        public void SetClock(DateTime time)
        {
            lock (sync) clockOffset = time - DateTime.Now;
            Print("clock set to " + time.ToString("yyyy-MM-dd HH:mm:ss", Invariant));
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, Path.GetFileName(name.Trim('"').Replace('\\', '/')));
        }

        /// <summary>
        /// The log.csv lines whose time lies in [from, to].
        /// </summary>
        public List<string> LogLines(DateTime from, DateTime to)
        {
            var lines = new List<string>();
            foreach (Reading r in Readings(from, to))
                lines.Add(r.Line);
            return lines;
        }

        public List<Reading> Readings(DateTime from, DateTime to)
        {
            var list = new List<Reading>();
            string file = Path.Combine(Folder, "log.csv");
            if (!File.Exists(file))
                return list;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split(',');
                if (f.Length < 6)
                    continue;
                var r = new Reading
                {
                    Line = line,
                    Time = DateTime.ParseExact(f[0] + " " + f[1], "MM/dd/yyyy HH:mm:ss", Invariant),
                    Label = f[2],
                    Value = double.Parse(f[3], Invariant),
                    Units = f[4],
                    Quality = f[5]
                };
                if (r.Time >= from && r.Time <= to)
                    list.Add(r);
            }
            return list;
        }

        public void Print(string line)
        {
            Console.WriteLine(Kind + ": " + line);
        }
    }

    public class Reading
    {
        public string Line;
        public DateTime Time;
        public string Label;
        public double Value;
        public string Units;
        public string Quality;
    }
}
