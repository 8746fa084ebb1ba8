using System;

namespace Velvitra.Ralmevo.Dto
{
	/// <summary>
	/// Deadline row. Non-nullable DateTime fields read as DateTime.MinValue when they are not set.
	/// </summary>
	public class Frist
	{
		public string RowId { get; set; }
		
		/// <summary>
		/// RENO.ADV.Fristen.Datum
		/// </summary>
		public DateTime DatumBeginn { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Art
		/// </summary>
		public string Art { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Nr
		/// </summary>
		public int Nr { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Text
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.FrNr
		/// </summary>
		public int FrNr { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Erledigt
		/// </summary>
		public string Erledigt { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Status
		/// </summary>
		public string Status { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.KZ
		/// </summary>
		public string Kuerzel { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.SB
		/// </summary>
		public string SB { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Vorfrist
		/// </summary>
		public DateTime Vorfrist { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.ANotFrist
		/// </summary>
		public string Notfrist { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Adressat
		/// </summary>
		public int Adressat { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.InMaster
		/// </summary>
		public int Master { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Erledigt_Datum
		/// </summary>
		public DateTime Erledigt_Datum { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Privat
		/// </summary>
		public string Privat { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.ArtBezNr
		/// </summary>
		public int ArtNr { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.KZSS
		/// </summary>
		public int KZ { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Prioritaet
		/// </summary>
		public string Prioritaet { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Datum - Time portion
		/// </summary>
		public DateTime Datum { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Dauer (System.Nullable<DateTime> in the RalmeVo)
		/// </summary>
        public TimeSpan Dauer { get; set; }
        /// <summary>
        /// Second view of Dauer as a plain long count of 100 ns ticks. Writing either property
        /// changes both. For example, 90 minutes equals 54,000,000,000 ticks. Negative values are
        /// accepted, and they give a negative Dauer.
        /// </summary>
        public long DauerTicks
        {
            get { return Dauer.Ticks; }
            set { Dauer = new TimeSpan(value); }
        }

        /// <summary>
        /// RENO.ADV.Fristen.Notizen
        /// </summary>
        public string Notizen { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.HNr
		/// </summary>
		public int HNr { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Gespraechspartner
		/// </summary>
		public string Gespraechspartner { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Rufnummer
		/// </summary>
		public string Rufnummer { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.ZuletztGeaendertAm
		/// </summary>
		public DateTime ZuletztGeaendertAm { get; set; }

		/// <summary>
		/// RENO.ADV.Fristen.Erinnerungsdatum
		/// </summary>
		public DateTime ErinnerungsDatum { get; set; }
	}
}
