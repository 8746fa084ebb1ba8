/*
 * Case-file record that extends AkteBase with creation and storage dates, a nullable decimal Wert,
 * notes, free-text fields and an optional eVstab value. Its copy constructor carries over the base
 * fields and its own fields, and AkteComplex relies on it to build its enriched form from a plain
 * Akte.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Velvitra.Ralmevo.Dto
{
	public class Akte : AkteBase
	{
		#region Properties

		public string RowId { get; set; }

		public DateTime? Angelegt { get; set; }

		public decimal? Wert { get; set; }



		public string SB { get; set; }

		public eVstab? Vstab { get; set; }
		/// <summary>
		/// Members take the implicit int values 0 to 4, so Befreit is 2 and InnergLeistungen is 4.
		/// </summary>
		public enum eVstab : int
		{
			NichtBerechtigt,
			Berechtigt,
			Befreit,
			EigeneSache,
			InnergLeistungen
		}

		public string MBez { get; set; }

		public string GBez { get; set; }

		public string Notizen { get; set; }

		public string AFrei1 { get; set; }

		public short? Rvg { get; set; }

		public DateTime? Abgelegt { get; set; }

		#endregion // Properties


		#region Initialization

		public Akte()
		{ }

		/// <summary>
		/// Only the parameterless base constructor runs here, so the six base fields are assigned
		/// one by one. A property added to Akte or AkteBase must also be added here or copies will
		/// lose it. A null akte throws on the first read.
		/// </summary>
		public Akte(Akte akte)
		{
			Abgelegt = akte.Abgelegt;
			Ablage = akte.Ablage;
			AFrei1 = akte.AFrei1;
			Angelegt = akte.Angelegt;
			Az = akte.Az;
			GBez = akte.GBez;
			Nr = akte.Nr;
			MBez = akte.MBez;
			Notizen = akte.Notizen;
			Referat = akte.Referat;
			RowId = akte.RowId;
			Rubrum = akte.Rubrum;
			Rvg = akte.Rvg;
			SB = akte.SB;
			Vstab = akte.Vstab;
			Wegen = akte.Wegen;
			Wert = akte.Wert;
		}

		#endregion // Initialization

	}
}
