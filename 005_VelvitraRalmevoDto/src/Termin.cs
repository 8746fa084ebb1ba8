using System;

namespace Velvitra.Ralmevo.Dto
{
	/// <summary>
	/// Appointment row. Non-nullable dates read as DateTime.MinValue when they are not set.
	/// </summary>
	public class Termin
	{
		public Termin()
		{
			Nr = 0; // explicitly mark Nr as empty
		}

		#region Properties

		/// <summary>
		/// (RENO.ADV.Termine.RowID)
		/// </summary>
		public string RowId { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.FrNr)
		/// </summary>
		public int FrNr { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Nr)
		/// </summary>
		public int Nr { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Datum)
		/// </summary>
		public DateTime Datum { get; set; }

        /// <summary>
        /// (RENO.ADV.Termine.Uhrzeit_bis)
        /// </summary>
        public TimeSpan UhrzeitBis { get; set; }
        /// <summary>
        /// Tick view of UhrzeitBis. Reading and writing share one value, at 100 ns per tick. For
        /// example, 17:30 equals 630,000,000,000 ticks.
        /// </summary>
        public long UhrzeitBisTicks
        {
            get { return UhrzeitBis.Ticks; }
            set { UhrzeitBis = new TimeSpan(value); }
        }

        /// <summary>
        /// (RENO.ADV.Termine.Datum_bis)
        /// </summary>
        public DateTime DatumBis { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Text)
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Notiz)
		/// </summary>
		public string Notiz { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Ort)
		/// </summary>
		public string Ort { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Raum)
		/// </summary>
		public string Raum { get; set; }
		
		/// <summary>
		/// (RENO.ADV.Termine.Erinnerung)
		/// </summary>
		public short Erinnerung { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Erinnerungsdauer)
		/// </summary>
        public TimeSpan ErinnerungsDauer { get; set; }
        /// <summary>
        /// Tick view of ErinnerungsDauer. Setting it replaces the TimeSpan. For example, 15 minutes
        /// equals 9,000,000,000 ticks, and 0 means no lead time.
        /// </summary>
        public long ErinnerungsDauerTicks
        {
            get { return ErinnerungsDauer.Ticks; }
            set { ErinnerungsDauer = new TimeSpan(value); }
        }

        /// <summary>
        /// (RENO.ADV.Termine.Vorbereitungsdauer)
        /// </summary>
        public TimeSpan VorbereitungsDauer { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Fahrzeit)
		/// </summary>
        public TimeSpan Fahrzeit { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Plz)
		/// </summary>
		public string Plz { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Strasse)
		/// </summary>
		public string Strasse { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Erinnerungsdatum)
		/// </summary>
		public DateTime ErinnerungsDatum { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Dauertermin)
		/// </summary>
		public short Dauertermin { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Abwesenheit)
		/// </summary>
		public short Abwesenheit { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.SB)
		/// </summary>
		public string Sb { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Anwalt)
		/// </summary>
		public string Anwalt { get; set; }
		
		/// <summary>
		/// (RENO.ADV.Termine.Vortermin)
		/// </summary>
		public short Vortermin { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Erneut_erinnern)
		/// </summary>
		public int ErneutErinnern { get; set; }
		
		/// <summary>
		/// (RENO.ADV.Termine.ZuletztGeaendertAm)
		/// </summary>
		public DateTime ZuletztGeaendertAm { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.ZuletztGeaendertVon)
		/// </summary>
		public string ZuletztGeaendertVon { get; set; }
		
		/// <summary>
		/// (RENO.ADV.Termine.OptionalAttendees)
		/// </summary>
		public string OptionalAttendees { get; set; }
		
		/// <summary>
		/// (RENO.ADV.Termine.Turnus)
		/// </summary>
		public short Turnus { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.TurnusArt)
		/// </summary>
		public short TurnusArt { get; set; }

		/// <summary>
		/// (RENO.ADV.Termine.Erledigt)
		/// </summary>
		public short Erledigt { get; set; }
		
		/// <summary>
		/// (RENO.ADV.Termine.Erledigt_am)
		/// </summary>
		public DateTime ErledigtAm { get; set; }
		
		/// <summary>
		/// (RENO.ADV.Termine.Geloescht)
		/// </summary>
		public short Geloescht { get; set; }
		
		/// <summary>
		/// (RENO.ADV.Termine.OrtFahrzeit)
		/// </summary>
		public string OrtFahrzeit { get; set; }
		
		/// <summary>
		/// (RENO.ADV.Termine.FahrtAnzegen)
		/// </summary>
		public short FahrtAnzeigen { get; set; }
		
		/// <summary>
		/// (RENO.ADV.Termine.Privat)
		/// </summary>
		public short Privat { get; set; }
		
		/// <summary>
		/// (RENO.ADV.Termine.UrlaubsArt)
		/// </summary>
		public short UrlaubsArt { get; set; }
		
		/// <summary>
		/// (RENO.ADV.Termine.UrlaubsTage)
		/// </summary>
		public decimal UrlaubsTage { get; set; }
		#endregion // Properties

	}
}
