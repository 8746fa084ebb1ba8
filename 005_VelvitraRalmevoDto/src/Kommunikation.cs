/*
 * One item of BeteiligterComplex.kommunikation: BetNr, Art, a TLF string and an optional Id that
 * is null when absent.
 */
using System;

namespace Velvitra.Ralmevo.Dto
{
	public class Kommunikation
	{
#region Properties
		public string RowId { get; set; }

		public int BetNr { get; set; }

		public string Art { get; set; }

		public String TLF { get; set; }

		public Nullable<int> Id { get; set; }
#endregion // Properties
	}
}
