namespace Velvitra.Ralmevo.Dto
{
	/// <summary>
	/// Staff member. MaNr is a short, so numbers above 32767 do not fit.
	/// </summary>
	public class Mitarbeiter
	{
		/// <summary>
		/// RENO.ADV.Mitarbeiter.MANr
		/// </summary>
		public short MaNr { get; set; }

		/// <summary>
		/// RENO.ADV.Mitarbeiter.MAK
		/// </summary>
		public string Kuerzel { get; set; }

		/// <summary>
		/// RENO.ADV.Mitarbeiter.MAName
		/// </summary>
		public string Name { get; set; }
	}
}
