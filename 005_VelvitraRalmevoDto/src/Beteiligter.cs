/*
 * Participant record that adds a RowId plus address, phone, fax, e-mail, web, title and salutation
 * strings to the keyed core in BeteiligterBase. The copy constructor carries over both levels, and
 * BeteiligterComplex calls it to wrap a plain Beteiligter in its richer form.
 */
namespace Velvitra.Ralmevo.Dto
{
	public class Beteiligter : BeteiligterBase
	{

		#region Properties

		public string RowId { get; set; }

		public string Anschrift { get; set; }

		public string Strasse { get; set; }

		public string Plz { get; set; }

		public string Ort { get; set; }

		public string Email { get; set; }

		public string EmailGesch { get; set; }

		public string Mobil { get; set; }

		public string Internet { get; set; }

		public string Telefax { get; set; }

		public string TelGesch { get; set; }

		public string TelPrivat { get; set; }

		public string FaxGesch { get; set; }

		public string FaxPrivat { get; set; }

		public string Titel { get; set; }

		public string Anrede { get; set; }

		public string BAnrede { get; set; }

		#endregion // Properties


		#region Initialization

		public Beteiligter()
		{ }

		/// <summary>
		/// Copies all 21 properties, four from BeteiligterBase and seventeen declared here. Because
		/// strings are immutable, the copy shares no mutable state with its source. A new property
		/// on either class must be added here too. A null copy throws on the first read.
		/// </summary>
		public Beteiligter(Beteiligter copy)
		{
			Anrede = copy.Anrede;
			Anschrift = copy.Anschrift;
			Art = copy.Art;
			BAnrede = copy.BAnrede;
			BetNr = copy.BetNr;
			Email = copy.Email;
			EmailGesch = copy.EmailGesch;
			FaxGesch = copy.FaxGesch;
			FaxPrivat = copy.FaxPrivat;
			Internet = copy.Internet;
			Mobil = copy.Mobil;
			Name = copy.Name;
			Ort = copy.Ort;
			Plz = copy.Plz;
			RowId = copy.RowId;
			Strasse = copy.Strasse;
			Telefax = copy.Telefax;
			TelGesch = copy.TelGesch;
			TelPrivat = copy.TelPrivat;
			Titel = copy.Titel;
			Vorname = copy.Vorname;
		}

		#endregion // initialization
	}
}
