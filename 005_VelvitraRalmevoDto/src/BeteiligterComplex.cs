/*
 * Beteiligter plus arrays of Kommunikation, Kontaktperson and Beteiligung. Both constructors leave
 * the arrays null, and the copying constructor fills only the inherited fields.
 */
namespace Velvitra.Ralmevo.Dto
{
	public class BeteiligterComplex : Beteiligter
	{
		public Kommunikation[] kommunikation { get; set; }

		public Kontaktperson[] kontaktpersonen { get; set; }

		public Beteiligung[] beteiligungen { get; set; }

		public BeteiligterComplex()
		{ }

		public BeteiligterComplex(Beteiligter copy)
			: base(copy)
		{}
	}
}
