/*
 * Links one participant to a case file using nullable numbering fields and an optional nested
 * BeteiligterComplex. After the parameterless constructor, every reference and nullable property
 * is null, and none is derived from another.
 */
namespace Velvitra.Ralmevo.Dto
{
	public class BetAkt
	{
		#region Properties
		public string rowid { get; set; }
		public string name { get; set; }
		public string art { get; set; }
		public string stellung { get; set; }
		public short? ebene { get; set; }
		public int? betnr { get; set; }
		public int? lfd { get; set; }

		public BeteiligterComplex beteiligter { get; set; }

		public int? nr { get; set; }
		public int? master { get; set; }
		#endregion // Properties


		#region Initialization
		public BetAkt()
		{ }
		#endregion // Initialization

	}
}
