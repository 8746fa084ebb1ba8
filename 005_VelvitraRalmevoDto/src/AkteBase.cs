/*
 * Smallest case-file record: an int Nr marked [Key], plus Az, Rubrum, Wegen, Referat and a
 * nullable short Ablage. The copy constructor copies all six properties.
 */
using System.ComponentModel.DataAnnotations;

namespace Velvitra.Ralmevo.Dto
{
	public class AkteBase
	{
		#region Properties

		[Key]
		public int Nr { get; set; }

		public string Az { get; set; }

		public string Rubrum { get; set; }

		public string Wegen { get; set; }

		public string Referat { get; set; }

		public short? Ablage { get; set; }

		#endregion // Properties


		#region Initialization

		public AkteBase()
		{ }

		/// <summary>
		/// A null copy throws NullReferenceException when its first property is read.
		/// </summary>
		public AkteBase(AkteBase copy)
			: this()
		{
			Ablage = copy.Ablage;
			Az = copy.Az;
			Nr = copy.Nr;
			Referat = copy.Referat;
			Rubrum = copy.Rubrum;
			Wegen = copy.Wegen;
		}

		#endregion // Initialization

	}
}
