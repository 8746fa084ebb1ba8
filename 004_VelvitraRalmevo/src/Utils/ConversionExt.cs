/*
 * Reads a boxed value back as a given type, returning defValue when o is null or not boxed as
 * exactly that type; the overload is picked by defValue's type, so GetVal(0) on a boxed short
 * returns 0.
 */
using System;

namespace Velvitra.Ralmevo.Utils
{
    public static class ConversionExt
    {
        public static int GetVal(this object o, int defValue) => (o as int?) ?? defValue;
        public static short GetVal(this object o, short defValue) => (o as short?) ?? defValue;
        public static decimal GetVal(this object o, decimal defValue) => (o as decimal?) ?? defValue;
        public static DateTime GetVal(this object o, DateTime defValue) => (o as DateTime?) ?? defValue;
        public static TimeSpan GetVal(this object o, TimeSpan defValue) => (o as TimeSpan?) ?? defValue;
        public static float GetVal(this object o, float defValue) => (o as float?) ?? defValue;
    }
}
