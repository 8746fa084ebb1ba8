namespace Velvitra.Ralmevo.Dto
{
	/// <summary>
	/// Represents the position of a participant in a file
	/// </summary>
	public class Beteiligung
	{
		public int BetNr { get; set; }

		/// <summary>
		/// AIS Amtsverfahren, ANT Antragsteller, BES Beschwerdegegner, BKL Beklagter, GEG Gegner, GLA Glaeubiger, GNT Gegenanwalt, GPA Gegenpartei, GST Gegenstelle, INT Interessent, SCH Schuldner, SOZ sonstige Zusatzbeteiligung, SST Sachstelle, US Unfallschaeden, VST Vorstelle, ZSB sonstige Beteiligung
		/// </summary>
		public string BeteiligtenArt { get; set; }

		public AkteBase Akte { get; set; }

		/// <summary>
		/// Akte starts as an empty AkteBase with Nr 0. Callers can therefore set its fields without
		/// a null check, unless the property was replaced with null.
		/// </summary>
		public Beteiligung()
		{
			this.Akte = new AkteBase();
		}
	}
}
