// SDR binary log entry (the one definition; the device stand-in writes the same layout).
//
// A downloaded SDR log (.bin) is a sequence of fixed-size entries of SizeOfLogEntry = 32 bytes,
// oldest first. Multi-byte numbers are most significant byte first (as in SCP).
//   offset size
//    0      4   time: UINT32 seconds since 01/01/1970 00:00:00 of the device's local clock
//    4      2   type: UINT16, an ELogEntryTypes code (high byte 0x01 measurement, 0x02 event,
//               0x04 debug)
//    6      4   value: IEEE 754 single; NaN when the entry carries no reading (most events)
//   10      1   quality: ASCII 'G' good, 'B' bad, 'S' suspect; 0 when none
//   11      5   units: ASCII, padded with 0 bytes (e.g. "ft", "cfs", "volts")
//   16     16   name: ASCII, padded with 0 bytes; empty means the type's name (e.g. "STAGE")
// An entry whose bytes are all 0xFF (erased log memory) or whose type is NULL (0x0000) is an
// unused slot: not valid, and skipped by LogConvert. Any other type code that is not an
// ELogEntryTypes member (or a mask) is bad data and throws LogEntryTypeException, as does an
// entry of the wrong size.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Garvevex.SDR
{
    /// <summary>
    /// One entry of an SDR binary log (layout: see the top of this file).
    /// </summary>
    public class LogEntry
    {
        public static readonly int SizeOfLogEntry = 32;

        private const ushort GroupMask = 0xFF00;

        private bool isValid;
        private DateTime time;
        private ELogEntryTypes type;
        private float value;
        private char quality;
        private string units;
        private string name;
        private int rightDigits;

        public LogEntry(byte[] data, int rightDigits)
        {
            if (data == null || data.Length != SizeOfLogEntry)
                throw new LogEntryTypeException("Log entry is not " + SizeOfLogEntry + " bytes long.");
            this.rightDigits = rightDigits;

            isValid = false;
            foreach (byte b in data)
            {
                if (b != 0xFF)
                    isValid = true;
            }
            ushort code = (ushort)(data[4] << 8 | data[5]);
            if (!isValid || code == (ushort)ELogEntryTypes.NULL)
            {
                isValid = false;
                return;
            }
            if (!Enum.IsDefined(typeof(ELogEntryTypes), code) || (code & 0x00FF) == 0)
                throw new LogEntryTypeException(String.Format("Unknown log entry type 0x{0:X4}.", code));
            type = (ELogEntryTypes)code;

            uint seconds = (uint)(data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]);
            time = new DateTime(1970, 1, 1).AddSeconds(seconds);

            byte[] v = { data[9], data[8], data[7], data[6] };
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(v);
            value = BitConverter.ToSingle(v, 0);

            quality = (char)data[10];
            units = Text(data, 11, 5);
            name = Text(data, 16, 16);
            if (name.Length == 0)
                name = type.ToString();
        }

        private static string Text(byte[] data, int offset, int count)
        {
            int end = offset;
            while (end < offset + count && data[end] != 0)
                end++;
            return Encoding.ASCII.GetString(data, offset, end - offset);
        }

        public bool IsValid
        {
            get { return isValid; }
        }

        public bool IsMeasurement
        {
            get { return ((ushort)type & GroupMask) == (ushort)ELogEntryTypes.MEAS_MASK; }
        }

        public bool IsEvent
        {
            get { return ((ushort)type & GroupMask) == (ushort)ELogEntryTypes.EVENT_MASK; }
        }

        public bool IsDebug
        {
            get { return ((ushort)type & GroupMask) == (ushort)ELogEntryTypes.DEBUG_MASK; }
        }

        public DateTime Time
        {
            get { return time; }
        }

        public ELogEntryTypes Type
        {
            get { return type; }
        }

        /// <summary>
        /// The reading with RightDigits decimals; "" when the entry has none.
        /// </summary>
        public string Value
        {
            get { return HasReading() ? value.ToString("F" + Math.Max(0, rightDigits), CultureInfo.InvariantCulture) : ""; }
        }

        public string Units
        {
            get { return units; }
        }

        public string Name
        {
            get { return name; }
        }

        public string QualityLong
        {
            get
            {
                switch (quality)
                {
                    case 'G':
                        return "Good";
                    case 'B':
                        return "Bad";
                    case 'S':
                        return "Suspect";
                    case '\0':
                        return "";
                    default:
                        return quality.ToString();
                }
            }
        }

        public bool HasReading()
        {
            return !float.IsNaN(value);
        }

        /// <summary>
        /// date,time,name[,value,units,quality] with date MM/dd/yyyy and time HH:mm:ss joined by a
        /// space unless separateDateTime.
        /// </summary>
        public string ToFlatCSV(bool separateDateTime)
        {
            string line = time.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)
                + (separateDateTime ? "," : " ")
                + time.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                + "," + name;
            if (HasReading())
                line += "," + Value + "," + units + "," + QualityLong;
            return line;
        }
    }

    /// <summary>
    /// Entries gathered by a LogConvert with ConvertToLogEntryCollection set.
    /// </summary>
    public class LogEntryCollection : List<LogEntry>
    {
    }
}
