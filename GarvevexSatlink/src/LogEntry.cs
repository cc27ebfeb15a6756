using System;
using System.Text;
using System.Diagnostics;

namespace Garvevex.Satlink
{
	/// <summary>
	/// for now, just to exception-handling
	/// </summary>
	public class LogEntryTypeException : System.ApplicationException
	{
		public LogEntryTypeException() : base() {}
		public LogEntryTypeException(String message) : base(message) {}
		public LogEntryTypeException(String message, System.Exception inner) : 
			base(message, inner) {}
	}

	/// <summary>
	/// A single log entry, containing a time value, a value, a name and a quality
	/// </summary>
	public class LogEntry
	{
		/// <summary>
		/// Layout of each entry: 4-byte time, 4-byte float, 7-byte label, 1-byte quality, for 16
		/// bytes in total.
		/// </summary>
		public static readonly int SizeOfLogEntry = 16;

		public static readonly byte Undefined = 0;
		public static readonly byte Good = 1;
		public static readonly byte Bad = 2;

		public static readonly int LabelLength = 7;

		/*
		4 Bytes, MSB First: UTC Time (this time value is the end of the logging interval) 
		4 Bytes, MSB First: 4-Byte IEEE Float Value 
		7 Bytes, ASCII: Label / Tag 
		1 Byte: Quality (0 - undefined, 1 - good, 2 - bad) 
		*/
		
		protected uint time;
		protected float value;
		protected string label;
		protected byte quality;

		public void Set(byte[] logData)
		{
			// Any other length throws LogEntryTypeException, which LogConvert catches as an
			// ApplicationException.
			if (logData.Length == SizeOfLogEntry)
			{
				// time is 4 bytes, MSB first
				byte[] timeByteArray = new byte[4];
				// Bytes are reversed because BitConverter reads the host's order, so this assumes
				// a little-endian host; for example, bytes 00 00 01 00 give 256 seconds.
				timeByteArray[3] = logData[0];
				timeByteArray[2] = logData[1];
				timeByteArray[1] = logData[2];
				timeByteArray[0] = logData[3];
				time = BitConverter.ToUInt32(timeByteArray, 0);
			
				// value is 4 bytes, MSB first (IEEE 754)
				byte[] valueByteArray = new byte[4];
				valueByteArray[3] = logData[4];
				valueByteArray[2] = logData[5];
				valueByteArray[1] = logData[6];
				valueByteArray[0] = logData[7];
				value = BitConverter.ToSingle(valueByteArray, 0);

				// label is 7 bytes, ASCII
				label = Encoding.ASCII.GetString(logData, 8, LabelLength).TrimEnd(new Char[] {'\0'} );

				// quality is 1 byte
				quality = logData[15];
				// Values above 2 are logged and stored as Undefined, so ToCSV only ever sees 0, 1
				// or 2.
				if (quality > Bad) 
				{
					Trace.WriteLine("Quality value out of range: " + quality.ToString());
					quality = Undefined;
				}
			}
			else
			{
				throw new LogEntryTypeException("Attempted to set log entry contents from ill-sized data array.");
			}
		}

		public string ToCSV(bool separateDateTime)
		{
			StringBuilder sb = new StringBuilder();

			// time is easy
			DateTime dt = new DateTime(1970, 1, 1).AddSeconds(time);

			// append pieces
			sb.Append(String.Format("{0}/{1}/{2}", dt.Month.ToString("00"), dt.Day.ToString("00"), dt.Year.ToString("0000")));

			if (separateDateTime)
				sb.Append(",");
			else
				sb.Append(" ");

			sb.Append(String.Format("{0}:{1}:{2},", dt.Hour.ToString("00"), dt.Minute.ToString("00"), dt.Second.ToString("00")));			
			sb.Append(this.label + ",");
			// The invariant culture keeps the decimal point, so a decimal comma never adds a column.
			sb.Append(this.value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",");

			if (this.quality == Good)
				sb.Append("Good");
			else if (this.quality == Bad)
				sb.Append("Bad");				
			else
				sb.Append("Undefined");

			return sb.ToString();
		}

		// basic constructor
		public LogEntry()
		{
			time = 0;
			value = 0f;
			label = "";
			quality = Undefined;
		}

		public LogEntry(byte[] logData)
		{
			Set(logData);
		}
	}
}
