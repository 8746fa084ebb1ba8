/*
 * Folder entry with a short OrdnerNr, Name, optional Ebene, Master and Lfd shorts, and an HNr
 * array that stays null until it is assigned.
 */
using System;

namespace Velvitra.Ralmevo.Dto
{
	public class Ordner
	{
		public short OrdnerNr { get; set; }

		public string Name { get; set; }

		public Nullable<short> Ebene { get; set; }

		public short Master { get; set; }

		public short Lfd { get; set; }

		public int[] HNr { get; set; }
	}
}
