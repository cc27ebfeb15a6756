using System;
using System.IO;
using System.Threading;

namespace Garvevex.Satlink
{
	/// <summary>
	/// Class to exception-handling
	/// </summary>
	public class LogConvertException : System.ApplicationException
	{
		public LogConvertException() : base() {}
		public LogConvertException(String message) : base(message) {}
		public LogConvertException(String message, System.Exception inner) : base(message, inner) {}
	}

	/// <summary>
	/// Converts a binary log of fixed 16-byte entries into CSV lines, on a worker thread that
	/// reports progress through the read-only properties.
	/// </summary>
	public class LogConvert
	{
		protected String inputFileName;
		protected String outputFileName;
		protected int rightDigits;
		protected bool separateDateTime;

		// read-only thread state variables
		protected bool isConverting;
		protected int currentLogLine;
		protected int totalLogLines;
		protected bool error;
		protected String errorDescription;

		protected bool cancel;

		protected Thread t;

		// accessors
		public String InputFileName
		{
			get
			{
				return inputFileName;
			}
			set 
			{
				inputFileName = value;
			}
		}

		public String OutputFileName
		{
			get
			{
				return outputFileName;
			}
			set 
			{
				outputFileName = value;
			}
		}

		public int RightDigits
		{
			set
			{
				rightDigits = value;
			}
			get
			{
				return rightDigits;
			}
		}

		public bool SeparateDateTime
		{
			set
			{
				separateDateTime = value;
			}
			get
			{
				return separateDateTime;
			}
		}

		public bool IsConverting
		{
			get
			{
				return isConverting;
			}
		}

		public int CurrentLogLine
		{
			get
			{
				return currentLogLine;
			}
		}

		public int TotalLogLines
		{
			get
			{
				return totalLogLines;
			}
		}

		public bool Error
		{
			get
			{
				return error;
			}
		}

		public String ErrorDescription
		{
			get
			{
				return errorDescription;
			}
		}


		// Runs Convert in its own thread
		// use accessors for thread stats
		public void Start()
		{
			// Resets error and progress first so a second run never reports the previous run's
			// result.
			InitStateVars();

			isConverting = true;

			t = new Thread(new ThreadStart(this.ConvertThread));

			t.Start();
		}

		// cancel convert thread
		// when it has stopped isConverting goes false
		public void Cancel()
		{
			// Blocks the caller until the worker thread has cleared isConverting, which only
			// happens in the finally block of ConvertThread.
			cancel = true;

			// should be quick but could be a long time if waiting for IO to complete
			while (isConverting)
				Thread.Sleep(100);
		}

		// set our state variables to default
		protected void InitStateVars()
		{
			cancel = false;
			isConverting = false;
			currentLogLine = 0;
			totalLogLines = 0;
			error = false;
			errorDescription = "No conversion error.";
		}

		// run our Convert function until we are finished
		// this is intented to be run in a thread
		protected void ConvertThread()
		{
			// Any exception ends up in Error and ErrorDescription rather than escaping the thread,
			// so callers poll Error after IsConverting goes false.
			try
			{
				Convert();
			}
			catch (Exception e)
			{
				error = true;
				errorDescription = e.Message;
			}
			finally
			{
				isConverting = false;
			}
		}

		// run our conversion from the input file to the output file
		protected void Convert()
		{
			FileStream inputStream = null;
			BinaryReader inputBinStream = null;
			FileStream outputStream = null;
			StreamWriter csvWriter = null;

			try 
			{
				// open our input file resource
				inputStream = new FileStream(inputFileName, FileMode.Open, FileAccess.Read);
			} 
			catch (Exception e)
			{
				throw new LogConvertException("Failed opening binary log file: " + e.ToString());
			}

			inputBinStream = new BinaryReader(inputStream);
			
			try
			{
				// open our output resource
				outputStream = new FileStream(outputFileName, FileMode.Append, FileAccess.Write, FileShare.Delete);
			}
			catch
			{
				inputBinStream.Close();

				throw new LogConvertException("Failed creating CSV file (the file may be in use.)");
			}

			csvWriter = new StreamWriter(outputStream);

			// check file size to be sure we have data to convert
			if (inputStream.Length > 0)
			{
				// set total log lines variable
				totalLogLines = (int)inputStream.Length / LogEntry.SizeOfLogEntry;

				for (int i = 0; i < totalLogLines; i++) 
				{
					// check cancel
					if (cancel) 
					{
						// Cancelling stops the loop but still closes both files, so lines already
						// written stay in the CSV.
						break;
					}

					// read file entry from our input
					LogEntry newEntry;

					try 
					{
						newEntry = new LogEntry(inputBinStream.ReadBytes(LogEntry.SizeOfLogEntry));
					}
					catch (ApplicationException e) 
					{
						inputBinStream.Close();
						csvWriter.Close();

						throw new LogConvertException(String.Format("Error in log conversion: {0}", e.ToString()));
					}

					// write it to our output
					try 
					{
						csvWriter.WriteLine(newEntry.ToCSV(separateDateTime));
					}
					catch (Exception e)
					{
						inputBinStream.Close();
						csvWriter.Close();

						throw new LogConvertException("Failed writing to CSV file: " + e.ToString());
					}

					// increment current pos
					currentLogLine = i + 1;
				}
			}

			// close our handles
			inputBinStream.Close();
			csvWriter.Close();
		}

		public LogConvert()
		{
			// Matches the default file name LogDownload writes, so a download followed by a
			// conversion needs no file name set.
			InputFileName = "$temp_log.bin";
			OutputFileName = "log.csv";
			SeparateDateTime = true;

			InitStateVars();
		}
	}
}
