/*
 * One item of BeteiligterComplex.kontaktpersonen, with lowercase properties: name, abteilung,
 * position, bemerkung, address fields strasse, plz and ort, and an optional mitnr. Every field
 * starts null.
 */
using System;

namespace Velvitra.Ralmevo.Dto
{
	public class Kontaktperson
	{
		public string rowid { get; set; }
		public string name { get; set; }
		public string abteilung { get; set; }
		public string position { get; set; }
		public string bemerkung { get; set; }
		public Nullable<int> mitnr { get; set; }
		public string strasse { get; set; }
		public string plz { get; set; }
		public string ort { get; set; }
	}
}
