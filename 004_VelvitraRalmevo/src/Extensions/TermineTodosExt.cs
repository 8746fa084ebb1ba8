/*
 * Converts the date fields of Termin and Frist objects between local time and UTC, fills in a
 * Termin's reminder date or reminder duration from the other, and expands Termin lists with
 * derived entries placed before and after each one. AddAdditionalTermine drives the expansion: it
 * optionally calls ToUtc, then ConvertReminder, and only then computes the derived times, so they
 * are built from converted values. Derived entries get their keys by subtracting the large offset
 * constants from the source FrNr. CombineDateTime, DatePart and TimePart are shared helpers that
 * split and rejoin DateTime and TimeSpan pairs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Velvitra.Ralmevo.Dto;

namespace Velvitra.Ralmevo.Extensions
{
    public static class TermineTodosExt
    {
        /// <summary>
        /// Offsets subtracted from a Termin's FrNr to key derived entries: 100 million for the
        /// preparation entry, 200 million for outbound travel, 300 million for return travel, 400
        /// million for Urlaub entries.
        /// </summary>
        private const int VORTERMIN = 1000000 * 100;
        private const int HINFAHRT = 1000000 * 200;
        private const int RUECKFAHRT = 1000000 * 300;
        private const int URLAUB = 1000000 * 400;

        /// <summary>
        /// Appends every string in str, in order, only when bCondition is true, and returns sb so
        /// calls can be chained; a null array throws even when the condition is false.
        /// </summary>
        public static StringBuilder AppendIf(this StringBuilder sb, bool bCondition, params string[] str)
        {
            if (str == null)
                throw new ArgumentNullException(nameof(str));

            if (bCondition)
            {
                foreach (var s in str)
                    sb.Append(s);
            }
            return sb;
        }

        /// <summary>
        /// Builds a new DateTime from the calendar day of date and the time of tm with the given
        /// Kind; only tm's Hours, Minutes and Seconds are used, so days and fractions of a second
        /// are dropped, e.g. a tm of 1 day 08:30 gives 08:30.
        /// </summary>
        public static DateTime CombineDateTime(this DateTime date, TimeSpan tm, DateTimeKind kind)
        {
            return new DateTime(date.Year, date.Month, date.Day, tm.Hours, tm.Minutes, tm.Seconds, kind);
        }

        /// <summary>
        /// DatePart keeps only the day, with Kind Unspecified; TimePart keeps only hours, minutes
        /// and seconds.
        /// </summary>
        private static DateTime DatePart(DateTime dt) => new DateTime(dt.Year, dt.Month, dt.Day);
        private static TimeSpan TimePart(DateTime dt) => new TimeSpan(dt.Hour, dt.Minute, dt.Second);

        /// <summary>
        /// Treats date plus time as local, converts the combined value to UTC and writes the UTC
        /// day and time back into both arguments, so a shift across midnight moves the date too.
        /// </summary>
        private static void ToUtc(ref DateTime date, ref TimeSpan time)
        {
            var dt = date.CombineDateTime(time, DateTimeKind.Local);
            dt = dt.ToUniversalTime();
            date = DatePart(dt);
            time = TimePart(dt);
        }

        /// <summary>
        /// Converts the Termin's local times to UTC in place. The end is held as a separate
        /// DatumBis day and UhrzeitBis time, so it is combined, converted and split again; the
        /// other fields are single DateTime values converted directly.
        /// </summary>
        public static void ToUtc(this Termin pt)
        {
            // UhrzeitBis is converted against the start date. DatumBis is combined with the
            // unconverted end time, so the end day is shifted only once.
            if (pt.Dauertermin == 1)
            {
                var tmUhrzeitBis = pt.UhrzeitBis;
                var tmp = pt.Datum.CombineDateTime(pt.UhrzeitBis, DateTimeKind.Local);
                tmp = tmp.ToUniversalTime();
                pt.UhrzeitBis = TimePart(tmp);
                tmp = pt.DatumBis.CombineDateTime(tmUhrzeitBis, DateTimeKind.Local);
                tmp = tmp.ToUniversalTime();
                pt.DatumBis = DatePart(tmp);
            }
            else
            {
                // End day and time are converted together, e.g. in a zone two hours ahead of UTC
                // an end of 01:00 becomes 23:00 on the previous day.
                var dt = pt.DatumBis.CombineDateTime(pt.UhrzeitBis, DateTimeKind.Local);
                dt = dt.ToUniversalTime();

                pt.DatumBis = DatePart(dt);
                pt.UhrzeitBis = TimePart(dt);

                // korrigiere Abwesenheitsteil
                if (pt.Abwesenheit == 1)
                    pt.UhrzeitBis = pt.UhrzeitBis.Add(new TimeSpan(0, 1, 0));
            }
            // ToUniversalTime leaves values of Kind Utc unchanged and treats Unspecified as local,
            // so the result for these fields depends on the Kind they arrive with.
            pt.Datum = pt.Datum.ToUniversalTime();
            pt.ZuletztGeaendertAm = pt.ZuletztGeaendertAm.ToUniversalTime();
            pt.ErinnerungsDatum = pt.ErinnerungsDatum.ToUniversalTime();
        }

        /// <summary>
        /// Reads DatumBis and UhrzeitBis as a UTC pair and splits the local result back into day
        /// and time; the three single DateTime fields go through ToLocalTime, which leaves Kind
        /// Local values unchanged.
        /// </summary>
        public static void ToLocalTime(this Termin pt)
        {
            var dt = pt.DatumBis.CombineDateTime(pt.UhrzeitBis, DateTimeKind.Utc);
            dt = dt.ToLocalTime();
            pt.DatumBis = DatePart(dt);
            pt.UhrzeitBis = TimePart(dt);

            pt.Datum = pt.Datum.ToLocalTime();
            pt.ZuletztGeaendertAm = pt.ZuletztGeaendertAm.ToLocalTime();
            pt.ErinnerungsDatum = pt.ErinnerungsDatum.ToLocalTime();
        }

        /// <summary>
        /// Converts all six Frist date fields to UTC in place; ToLocalTime below applies the
        /// opposite conversion to the same six fields.
        /// </summary>
        public static void ToUtc(this Frist pf)
        {
            pf.Datum = pf.Datum.ToUniversalTime();
            pf.DatumBeginn = pf.DatumBeginn.ToUniversalTime();
            pf.Vorfrist = pf.Vorfrist.ToUniversalTime();
            pf.Erledigt_Datum = pf.Erledigt_Datum.ToUniversalTime();
            pf.ZuletztGeaendertAm = pf.ZuletztGeaendertAm.ToUniversalTime();
            pf.ErinnerungsDatum = pf.ErinnerungsDatum.ToUniversalTime();
        }

        public static void ToLocalTime(this Frist pf)
        {
            pf.Datum = pf.Datum.ToLocalTime();
            pf.DatumBeginn = pf.DatumBeginn.ToLocalTime();
            pf.Vorfrist = pf.Vorfrist.ToLocalTime();
            pf.Erledigt_Datum = pf.Erledigt_Datum.ToLocalTime();
            pf.ZuletztGeaendertAm = pf.ZuletztGeaendertAm.ToLocalTime();
            pf.ErinnerungsDatum = pf.ErinnerungsDatum.ToLocalTime();
        }

        /// <summary>
        /// Only for a Termin with Erinnerung set to 1, fills whichever reminder form is missing
        /// from the other; if both or neither are set, nothing changes.
        /// </summary>
        public static void ConvertReminder(this Termin pt)
        {
            if (pt.Erinnerung == 1)
            {
                // Erinnerung: alt -> neu
                if (pt.ErinnerungsDatum != DateTime.MinValue && pt.ErinnerungsDauer == new TimeSpan(0, 0, 0))
                {
                    // Duration is the gap from reminder to start, e.g. Datum 10:00 and
                    // ErinnerungsDatum 09:15 give 45 minutes, stored both as TimeSpan and as
                    // ticks; a gap over 23:59 leaves the duration at zero.
                    var ts = pt.Datum.Subtract(pt.ErinnerungsDatum);
                    if (ts <= new TimeSpan(23, 59, 0))
                    {
                        pt.ErinnerungsDauer = ts;
                        pt.ErinnerungsDauerTicks = ts.Ticks;
                    }
                }
                // Erinnerung: neu -> alt
                else if (pt.ErinnerungsDatum == DateTime.MinValue && pt.ErinnerungsDauer != new TimeSpan(0, 0, 0))
                {
                    // Rebuilds the absolute reminder as Datum minus the duration, e.g. 10:00 less
                    // 45 minutes gives 09:15.
                    pt.ErinnerungsDatum = pt.Datum.Subtract(pt.ErinnerungsDauer);
                }
            }
        }

        /// <summary>
        /// Returns a new list holding each Termin whose Anwalt is empty or equals strMitarbeiter,
        /// each followed by its derived entries; Termine for any other Anwalt are left out.
        /// </summary>
        public static LinkedList<Termin> AddAdditionalTermine(IEnumerable<Termin> termine, string strMitarbeiter, bool bToUtc)
        {
            var termineWeitere = new LinkedList<Termin>();
            foreach (var t in termine)
            {
                var pt = t;
                if (string.IsNullOrEmpty(pt.Anwalt) || pt.Anwalt == strMitarbeiter)
                {
                    // Urlaub
                    if (pt.UrlaubsArt != 0 || pt.UrlaubsTage != 0m)
                        pt.FrNr -= URLAUB;

                    // Conversion must come before ConvertReminder and the derived times below,
                    // which all read the converted Datum.
                    if (bToUtc)
                        t.ToUtc();
                    ConvertReminder(pt);

                    termineWeitere.AddLast(pt);

                    // ErneutErinnern minutes serve as the travel duration for both the outbound
                    // and the return entry.
                    var tsErni = new TimeSpan(0, pt.ErneutErinnern, 0);
                    // Preparation length is VorbereitungsDauer when positive, otherwise the
                    // reminder duration if Vortermin is 1 and it is at least one minute, otherwise
                    // zero, which suppresses the preparation entry.
                    var tsVor = pt.VorbereitungsDauer.TotalMinutes > 0 ? pt.VorbereitungsDauer :
                        (pt.Vortermin == 1 && pt.ErinnerungsDauer >= new TimeSpan(0, 1, 0) ? pt.ErinnerungsDauer : new TimeSpan(0));

                    if (tsVor.TotalMinutes > 0)
                    {
                        var pt_v = new Termin()
                        {
                            FrNr = pt.FrNr - VORTERMIN,
                            ZuletztGeaendertAm = pt.ZuletztGeaendertAm,
                            Notiz = ""
                        };
                        // When outbound travel is shown, the preparation block moves earlier by
                        // the travel time so it ends where the outbound entry starts; e.g. Datum
                        // 10:00, 30 minutes preparation and 20 minutes travel give preparation
                        // 09:10 to 09:40 and outbound 09:40 to 10:00.
                        if (pt.FahrtAnzeigen == 1 || pt.FahrtAnzeigen == 3)
                        {
                            pt_v.Datum = pt.Datum.Subtract(tsVor).Subtract(tsErni);
                            pt_v.DatumBis = pt.Datum.Subtract(tsErni).Date;
                            pt_v.UhrzeitBis = pt.Datum.Subtract(tsErni).TimeOfDay;
                        }
                        else
                        {
                            pt_v.Datum = pt.Datum.Subtract(tsVor);
                            pt_v.DatumBis = pt.Datum.Date;
                            pt_v.UhrzeitBis = pt.Datum.TimeOfDay;
                        }
                        pt_v.Text = "Vortermin: " + pt.Text;
                        pt_v.Dauertermin = pt.Dauertermin;
                        pt_v.Turnus = pt.Turnus;
                        pt_v.TurnusArt = pt.TurnusArt;
                        termineWeitere.AddLast(pt_v);
                    }

                    // FahrtAnzeigen 1 or 3 adds an outbound entry ending at the Termin's start; 2
                    // or 3 adds a return entry; any other value adds neither.
                    if (pt.FahrtAnzeigen == 1 || pt.FahrtAnzeigen == 3)
                    {
                        var pt_h = new Termin()
                        {
                            FrNr = pt.FrNr - HINFAHRT,
                            ZuletztGeaendertAm = pt.ZuletztGeaendertAm,
                            Datum = pt.Datum.Subtract(tsErni),
                            DatumBis = pt.Datum.Date,
                            UhrzeitBis = pt.Datum.TimeOfDay,
                            Text = "Hinfahrt nach " + pt.OrtFahrzeit,
                            Raum = pt.Raum,
                            Dauertermin = pt.Dauertermin,
                            Turnus = pt.Turnus,
                            TurnusArt = pt.TurnusArt,
                            Notiz = ""
                        };
                        termineWeitere.AddLast(pt_h);
                    }
                    if (pt.FahrtAnzeigen == 2 || pt.FahrtAnzeigen == 3)
                    {
                        var pt_r = new Termin()
                        {
                            FrNr = pt.FrNr - RUECKFAHRT,
                            ZuletztGeaendertAm = pt.ZuletztGeaendertAm,

                            Datum = pt.DatumBis.CombineDateTime(pt.UhrzeitBis, DateTimeKind.Utc),
                            Text = "Rückfahrt von " + pt.OrtFahrzeit,
                            Raum = pt.Raum,
                            Dauertermin = pt.Dauertermin,
                            Turnus = pt.Turnus,
                            TurnusArt = pt.TurnusArt,
                            Notiz = ""
                        };

                        // The return entry starts at the Termin's end, rebuilt from DatumBis and
                        // UhrzeitBis, and ends one travel time later, e.g. an end at 12:00 with 20
                        // minutes travel gives 12:00 to 12:20; adding to the full DateTime lets
                        // the end roll over to the next day.
                        pt_r.UhrzeitBis = pt_r.Datum.Add(tsErni).TimeOfDay;
                        pt_r.DatumBis = pt_r.Datum.Add(tsErni).Date;
                        termineWeitere.AddLast(pt_r);
                    }
                }
            }
            return termineWeitere;
        }

    }
}
