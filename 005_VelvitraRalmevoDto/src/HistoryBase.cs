/*
 * Shared base for history rows: HNr, BetNr and the case number Akte, the case's Az and Rubrum, an
 * optional Dat, and Art, Text, Datei and Vorgelegt strings. HistoryEntry and InboxEntry both
 * derive from it.
 */
using System;

namespace Velvitra.Ralmevo.Dto
{
	public class HistoryBase
	{
		#region Properties

		public string RowId { get; set; }

		public int HNr { get; set; }

		public int BetNr { get; set; }

		public int Akte { get; set; }

		public string Az { get; set; }

		public string Rubrum { get; set; }

		/// <summary>
		/// Nullable, so an entry without a date stays distinguishable from DateTime.MinValue.
		/// </summary>
		public Nullable<DateTime> Dat { get; set; }

		public string Art { get; set; }

		public string Text { get; set; }

		public string Datei { get; set; }

		public string Vorgelegt { get; set; }

		#endregion // Properties
	}
}
