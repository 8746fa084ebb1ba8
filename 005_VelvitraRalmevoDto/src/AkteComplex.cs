/*
 * Akte plus arrays of Termin, Frist, BetAkt, HistoryEntry and Ordner. The only constructor copies
 * an existing Akte and leaves every array null until a caller assigns it.
 */
namespace Velvitra.Ralmevo.Dto
{
	public class AkteComplex : Akte
	{
		#region Properties

		public Termin[] termine { get; set; }

		public Frist[] fristen { get; set; }

		public BetAkt[] betakt { get; set; }

		public HistoryEntry[] history { get; set; }

		public Ordner[] ordner { get; set; }

		#endregion // Properties


		#region Initialization

		public AkteComplex(Akte akte)
			: base(akte)
		{}

		#endregion // Initialization
	}
}
