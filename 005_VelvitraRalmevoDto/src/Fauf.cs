/*
 * Two plain DTOs. Fauf holds one row keyed by case Nr and claim FNr, with decimal amounts
 * (Zahlung, KostenU, KostenV, Betrag, Zinsen, ZinsenK), short indices and a Von–Bis date range.
 * FaufStatus holds one case's totals at a Stand date. Neither type computes anything; all amounts
 * default to 0 until they are set.
 */
using System;

namespace Velvitra.Ralmevo.Dto
{
    /// <summary>
    /// One row in the Provisionslist
    /// </summary>
    public class Fauf
    {
        /// <summary>
        /// nummer of the Akte
        /// </summary>
        public int Nr { get; set; }

        /// <summary>
        /// Nummer of the Forderung-
        /// </summary>
        public int FNr { get; set; }

        public string Bez { get; set; }

        public decimal Zahlung { get; set; }

        public decimal KostenU { get; set; }

        public decimal KostenV { get; set; }

        public decimal Betrag { get; set; }

        public decimal Zinsen { get; set; }

        public decimal ZinsenK { get; set; }
        
        public short PNr { get; set; }

        /// <summary>
        /// Idx and Index are independent fields, so setting one leaves the other unchanged.
        /// </summary>
        public short Idx { get; set; }

        public short Index { get; set; }

        public short Art { get; set; }

        public DateTime Von { get; set; }

        public DateTime Bis { get; set; }
    }

    /// <summary>
    /// All fields are value types, so none can be null. An unset Stand or TzBeginn reads as
    /// DateTime.MinValue rather than as absent.
    /// </summary>
    public class FaufStatus
    {
		public int Nr { get; set; }

        public decimal Ku { get; set; }

		public decimal Kv { get; set; }

		public decimal KvTz { get; set; }

		public decimal Zinsen { get; set; }

		public decimal ZinsenK { get; set; }

		public decimal Summe { get; set; }

		public decimal Hf { get; set; }

		public decimal Hftz { get; set; }

		public DateTime Stand { get; set; }

		public DateTime TzBeginn { get; set; }

		public short FKonto { get; set; }
    }
}
