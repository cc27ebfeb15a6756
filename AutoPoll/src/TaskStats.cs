/*
 * Serializable running counters for a task's attempts, successes, retries and bytes transferred.
 * AddAttempt adds one attempt per call and Init zeroes everything. The read-only properties derive
 * failures, percentages and an integer average. With no attempts, success reads 100 percent, while
 * failure, retry and average read 0.
 */
using System;

namespace AutoPoll
{
	//
	// TaskStats
	//
	//
	[Serializable()]
	public class TaskStats
	{
		protected int totalAttempts;
		protected int totalSuccessful;
		protected int totalRetried;
		protected int bytesTransferred;
	
		public int TotalAttempts
		{
			get { return totalAttempts; }
		}

		public int TotalSuccessful
		{
			get { return totalSuccessful; }
		}
 
		public double PercentageSuccess
		{
			get { if (TotalAttempts > 0) return ((double)TotalSuccessful / TotalAttempts)*100; else return 100.0; }
		}

		public int TotalFailed
		{
			// Derived rather than stored, so a retried attempt that finally succeeded counts only
			// as a success.
			get { return totalAttempts - totalSuccessful; }
		}

		public double PercentageFailed
		{
			get { if (TotalAttempts > 0) return ((double)TotalFailed / TotalAttempts)*100; else return 0.0; }
		}

		public int TotalRetried
		{
			get { return totalRetried; }
		}

		public double PercentageRetried
		{
			get { if (TotalAttempts > 0) return ((double)TotalRetried / TotalAttempts)*100; else return 0.0; }
		}
		
		public int BytesTransferred
		{
			get { return bytesTransferred; }
		}

		public int AvgBytesTransferred
		{
			// Integer division truncates: 1000 bytes over 3 attempts gives 333.
			get { if (totalAttempts > 0) return bytesTransferred / totalAttempts; else return 0; }
		}

		public void AddAttempt(bool succeeded, bool retryRequired, int bytesTransferred)
		{
			totalAttempts++;
			if (succeeded)
				totalSuccessful++;
			if (retryRequired)
				totalRetried++;
			this.bytesTransferred += bytesTransferred;
		}

		public TaskStats()
		{
			Init();
		}

		public void Init()
		{
			totalAttempts = 0;
			totalSuccessful = 0;
			totalRetried = 0;
			bytesTransferred = 0;
		}
	}
}
