using System;

namespace Velvitra.Ralmevo.Dto
{
	/// <summary>
	/// One row in the Rechnungsbuch
	/// </summary>
	public class Buchung
	{
		/// <summary>
		/// Nr, BNr, FNr and KNr together place this booking under a case file, party and claim.
		/// </summary>
		public string RowId { get; set; }

		/// <summary>
		/// nummer of the Akte
		/// </summary>
		public int Nr { get; set; }

		/// <summary>
		/// Nummer of the Beteiligter
		/// </summary>
		public int BNr { get; set; }

		/// <summary>
		/// Nummer of the Forderung-
		/// </summary>
		public int FNr { get; set; }

		/// <summary>
		/// Index of the Buchung, numbered by Nr
		/// </summary>
		public int KNr { get; set; }

		/// <summary>
		/// Date of this Buchung
		/// </summary>
		public DateTime Datum { get; set; }

		/// <summary>
		/// Amount of this Buchung
		/// </summary>
		public decimal Betrag { get; set; }

		/// <summary>
		/// Description of this Buchung
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// Referat of this Buchung
		/// </summary>
		public string Referat { get; set; }

		/// <summary>
		/// Sachbearbeiter of this Buchung
		/// </summary>
		public string SB { get; set; }

		/// <summary>
		/// Index of the Claim-.Related
		/// </summary>
		public short FKNr { get; set; }
	}
}
