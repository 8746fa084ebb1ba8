/*
 * Covers the Termin and Frist extensions: conversion to UTC and back, two-way reminder conversion,
 * and expansion of appointments into extra entries for one lawyer. The file ends with Security's
 * password hashing.
 */
using System;
using System.Linq;
using Velvitra.Ralmevo.Dto;
using Velvitra.Ralmevo.Extensions;
using Velvitra.Ralmevo.Utils;
using Xunit;

namespace Velvitra.Tests
{
    public class TermineTodosExtTests
    {
        [Fact]
        public void TerminAndFristGoToUtcAndBack()
        {
            var dtStart = new DateTime(2024, 3, 10, 10, 0, 0);
            // ToUtc converts Datum and also the end, which is held as the date DatumBis plus the
            // time UhrzeitBis.
            var t = new Termin { Datum = dtStart, DatumBis = dtStart.Date, UhrzeitBis = new TimeSpan(11, 30, 0), Abwesenheit = 1 };
            t.ToUtc();

            DateTime dtEndUtc = new DateTime(2024, 3, 10, 11, 30, 0, DateTimeKind.Local).ToUniversalTime();
            Assert.Equal(dtStart.ToUniversalTime(), t.Datum);
            Assert.Equal(dtEndUtc.Date, t.DatumBis);
            // UhrzeitBis in UTC is one minute past the converted 11:30 end. Converting back gives
            // 11:31, not 11:30.
            Assert.Equal(dtEndUtc.TimeOfDay.Add(TimeSpan.FromMinutes(1)), t.UhrzeitBis);

            t.ToLocalTime();
            Assert.Equal(dtStart, t.Datum);
            Assert.Equal(new TimeSpan(11, 31, 0), t.UhrzeitBis);

            // For a Frist, both Datum and Vorfrist are converted, and both come back unchanged.
            var f = new Frist { Datum = dtStart, Vorfrist = dtStart.AddDays(-3) };
            f.ToUtc();
            Assert.Equal(dtStart.ToUniversalTime(), f.Datum);
            f.ToLocalTime();
            Assert.Equal(dtStart.AddDays(-3), f.Vorfrist);

            // A multi-day appointment ending at 00:30 in Berlin ends at 23:30 UTC on the day before.
            string strTz = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            // TZ is set and the time zone cache cleared so that local time means Berlin. The
            // finally block restores both.
            TimeZoneInfo.ClearCachedData();
            try
            {
                var multi = new Termin { Dauertermin = 1, Datum = dtStart, DatumBis = new DateTime(2024, 3, 12), UhrzeitBis = new TimeSpan(0, 30, 0) };
                multi.ToUtc();
                // On 12 March 2024 Berlin is UTC+1, so 00:30 local is 23:30 UTC on the 11th.
                Assert.Equal(new DateTime(2024, 3, 11), multi.DatumBis);
                Assert.Equal(new TimeSpan(23, 30, 0), multi.UhrzeitBis);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", strTz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void ConvertReminderBothWays()
        {
            var dt = new DateTime(2024, 3, 10, 10, 0, 0);
            var oldStyle = new Termin { Erinnerung = 1, Datum = dt, ErinnerungsDatum = dt.AddMinutes(-45) };
            // In the old style only ErinnerungsDatum is set, and the duration is Datum minus that
            // date: 10:00 − 9:15 = 45 min.
            oldStyle.ConvertReminder();
            Assert.Equal(TimeSpan.FromMinutes(45), oldStyle.ErinnerungsDauer);

            var newStyle = new Termin { Erinnerung = 1, Datum = dt, ErinnerungsDatum = DateTime.MinValue, ErinnerungsDauer = TimeSpan.FromMinutes(30) };
            // In the new style ErinnerungsDatum is MinValue and is rebuilt from the duration:
            // 10:00 − 30 min = 9:30.
            newStyle.ConvertReminder();
            Assert.Equal(dt.AddMinutes(-30), newStyle.ErinnerungsDatum);

            var tooEarly = new Termin { Erinnerung = 1, Datum = dt, ErinnerungsDatum = dt.AddDays(-2) };
            // A reminder two days before gives a zero duration.
            tooEarly.ConvertReminder();
            Assert.Equal(TimeSpan.Zero, tooEarly.ErinnerungsDauer);
        }

        [Fact]
        public void AddAdditionalTermineAddsPrepTravelAndHolidaysAndDropsOthers()
        {
            var dt = new DateTime(2024, 3, 10, 10, 0, 0);
            var court = new Termin
            {
                FrNr = 42, Anwalt = "AB", Datum = dt, DatumBis = dt.Date, UhrzeitBis = new TimeSpan(11, 0, 0),
                VorbereitungsDauer = TimeSpan.FromMinutes(30), ErneutErinnern = 20, FahrtAnzeigen = 3, OrtFahrzeit = "Köln", Text = "Verhandlung",
            };
            var other = new Termin { FrNr = 43, Anwalt = "CD", Datum = dt };
            var holiday = new Termin { FrNr = 44, Datum = dt, UrlaubsArt = 1 };

            // The user is AB, so CD's appointment is dropped. The holiday (UrlaubsArt 1) appears
            // only as an entry offset by 400000000. The court date is kept and gains entries
            // offset by 100000000, 200000000 and 300000000.
            var result = TermineTodosExt.AddAdditionalTermine(new[] { court, other, holiday }, "AB", false).ToList();

            Assert.Equal(new[] { 42, 42 - 100000000, 42 - 200000000, 42 - 300000000, 44 - 400000000 }, result.Select(t => t.FrNr));
            // Preparation runs from 9:10 to 9:40, its 30 minutes ending where the trip starts. The
            // trip runs from 9:40 to the 10:00 start.
            Assert.Equal(new DateTime(2024, 3, 10, 9, 10, 0), result[1].Datum);
            Assert.Equal(new TimeSpan(9, 40, 0), result[1].UhrzeitBis);
            Assert.Equal("Vortermin: Verhandlung", result[1].Text);
            Assert.Equal(new DateTime(2024, 3, 10, 9, 40, 0), result[2].Datum);
            Assert.Equal("Hinfahrt nach Köln", result[2].Text);
            // The third extra entry runs from the 11:00 end to 11:20.
            Assert.Equal(new DateTime(2024, 3, 10, 11, 0, 0), result[3].Datum);
            Assert.Equal(new TimeSpan(11, 20, 0), result[3].UhrzeitBis);
        }

        [Fact]
        public void HashVerifiesOnlyTheRightPassword()
        {
            string strHash = Security.MakeHash("Geheim!");
            // Two hashes of the same password differ. Verification is case-sensitive, and an empty
            // hash never verifies.
            Assert.NotEqual(strHash, Security.MakeHash("Geheim!"));
            Assert.True(Security.VerifyHash("Geheim!", strHash));
            Assert.False(Security.VerifyHash("geheim!", strHash));
            Assert.False(Security.VerifyHash("Geheim!", ""));
        }
    }
}
