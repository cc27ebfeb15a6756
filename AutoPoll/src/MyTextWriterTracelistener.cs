/*
 * Wraps a stream as a trace listener that prefixes local time to WriteLine(String) text and
 * flushes after it and after WriteTimeStamp. Any exception from these writes is caught and
 * dropped, so logging never throws to callers.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace AutoPoll
{
	public class MyTextWriterTraceListener: TextWriterTraceListener
	{
		public MyTextWriterTraceListener(Stream stream): base(stream) 
		{
		}

		public String TimeStamp
		{
			get { return DateTime.Now.ToString() + " - "; }
		}

		/// <summary>
		/// Plain Write adds no time stamp and does not flush.
		/// </summary>
		public override void Write(String str)   
		{
			try
			{
				base.Write(str);
			}
			catch
			{
			}
		}

		public override void WriteLine(String str) 
		{
			try
			{
				base.WriteLine (TimeStamp + str);
				Flush();   // after every message to the log
			}
			catch
			{
			}
		}

		public void WriteTimeStamp()
		{
			try
			{
				base.Write (TimeStamp);
				Flush();   // after every message to the log
			}
			catch
			{
			}
		}

	}
}
