/*
 * HistoryEntry plus an ePosteingang flag value and a VisibleOnline switch, which defaults to
 * false.
 */
namespace Velvitra.Ralmevo.Dto
{
	public class HistoryEntryAdd : HistoryEntry
	{
		#region Properties

		public ePosteingang Posteingang { get; set; }

		public bool VisibleOnline { get; set; }

		#endregion // Properties
	}
}
