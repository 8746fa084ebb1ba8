/*
 * HistoryBase plus a Name. It does not derive from HistoryEntry, so it has no Benutzer, Gelesen or
 * Modified.
 */
namespace Velvitra.Ralmevo.Dto
{
	public class InboxEntry : HistoryBase
	{
		#region Properties

		public string Name { get; set; }
		#endregion // Properties
	}
}
