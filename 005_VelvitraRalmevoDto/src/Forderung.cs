using System;

namespace Velvitra.Ralmevo.Dto
{
	/// <summary>
	/// Claim row. It is placed by Nr (case file), BetNr (party), FNr and FKNr.
	/// </summary>
	public class Forderung
	{
		/// <summary>
		/// RENO.ADV.Forderung.RowID
		/// </summary>
		public string RowId { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.Nr
		/// </summary>
		public int Nr { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.BetNr
		/// </summary>
		public int BetNr { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.FNr
		/// </summary>
		public int FNr { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.FKNr
		/// </summary>
		public short FKNr { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.BDatum
		/// </summary>
		public DateTime BDatum { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.Betrag
		/// </summary>
		public decimal Betrag { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.BetragSic
		/// </summary>
		public decimal BetragSic { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.Zins
		/// </summary>
		public decimal Zins { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.ZBeginn
		/// </summary>
		public DateTime ZBeginn { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.ZEnde
		/// </summary>
		public DateTime ZEnde { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.PEnde
		/// </summary>
		public DateTime PEnde { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.TextS
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.ArtS
		/// </summary>
		public string Art { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.Stamm
		/// </summary>
		public int Stamm { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.Turnus
		/// </summary>
		public short Turnus { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.TurnusA
		/// </summary>
		public string TurnusArt { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.TurnusMaster
		/// </summary>
		public int TurnusMaster { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.Rest
		/// </summary>
		public decimal Rest { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.FoArt
		/// </summary>
		public short FoArt { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.ZVNr
		/// </summary>
		public int ZVNr { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.MNr
		/// </summary>
		public int MNr { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.Mini
		/// </summary>
		public decimal Mini { get; set; }

		/// <summary>
		/// RENO.ADV.Forderung.Maxi
		/// </summary>
		public decimal Maxi { get; set; }
	}
}
