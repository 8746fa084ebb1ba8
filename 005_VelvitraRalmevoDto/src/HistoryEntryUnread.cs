namespace Velvitra.Ralmevo.Dto
{
	/// <summary>
	/// Unread history entry. Wegen is taken over from the case file.
	/// </summary>
	public class HistoryEntryUnread : HistoryEntry
	{
		#region Properties

		/// <summary>
		/// (at Windows client: File/wegen)
		/// </summary>
		public string Wegen { get; set; }

		#endregion // Properties
	}
}
