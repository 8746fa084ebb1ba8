/*
 * HistoryBase plus Benutzer and two optional timestamps, Gelesen and Modified, both null when
 * unset.
 */
using System;

namespace Velvitra.Ralmevo.Dto
{
	public class HistoryEntry : HistoryBase
	{
		#region Properties

		public string Benutzer { get; set; }

		public Nullable<DateTime> Gelesen { get; set; }

		public Nullable<DateTime> Modified { get; set; }
		#endregion // Properties
	}
}
