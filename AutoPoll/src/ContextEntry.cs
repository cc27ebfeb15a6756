/*
 * Pairs a schedule entry with a form; both start null.
 */
using System.Windows.Forms;

namespace AutoPoll
{
	public class ContextEntry
	{
		public ScheduleEntry sched;
		public Form form;

		public ContextEntry()
		{
			sched = null;
			form = null;
		}
	}
}
