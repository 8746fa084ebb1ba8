/*
 * Keyed core of a participant: an int BetNr marked [Key] with default 0, plus Art, Vorname and
 * Name strings.
 */
using System.ComponentModel.DataAnnotations;

namespace Velvitra.Ralmevo.Dto
{
	public class BeteiligterBase
	{
		#region Properties

		[Key]
		public int BetNr { get; set; }

		public string Art { get; set; }

		public string Vorname { get; set; }

		public string Name { get; set; }

		#endregion // Properties
	}
}
