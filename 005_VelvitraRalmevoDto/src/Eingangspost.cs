using System;

namespace Velvitra.Ralmevo.Dto
{
	/// <summary>
	/// Inbox row that joins history fields with the case file's number, Az and Rubrum.
	/// </summary>
	public class Eingangspost
	{
		/// <summary>
		/// RENO.ADV.History.Name 
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// RENO.ADV.History.HNr 
		/// </summary>
		public int HNr { get; set; }

		/// <summary>
		/// RENO.ADV.Akte.Nr 
		/// </summary>
		public int Akte { get; set; }

		/// <summary>
		/// RENO.ADV.Akte.AZ 
		/// </summary>
		public string Az { get; set; }

		/// <summary>
		/// RENO.ADV.Akte.Rubrum 
		/// </summary>
		public string Rubrum { get; set; }

		/// <summary>
		/// RENO.ADV.History.Datum 
		/// </summary>
		public Nullable<DateTime> Dat { get; set; }

		/// <summary>
		/// RENO.ADV.History.Art 
		/// </summary>
		public string Art { get; set; }

		/// <summary>
		/// RENO.ADV.History.Text 
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// RENO.ADV.Datei
		/// </summary>
		public string Datei { get; set; }

		/// <summary>
		/// RENO.ADV.History.Vorgelegt
		/// </summary>
		public string VorgelegtVon { get; set; }

		/// <summary>
		/// RENO.ADV.History.BetNr 
		/// </summary>
		public Nullable<int> BetNr { get; set; }
	}

	/// <summary>
	/// Flags enum whose members are single bits and can be combined. All does not include the SB
	/// bit, so SB | All equals 3.
	/// </summary>
	[Flags]
	public enum ePosteingang : int
	{
		None = 0,
		SB = 1,

		/// <summary>
		/// SB mit Frist und alle mit History-SB
		/// </summary>
		All = 2
	}
}
