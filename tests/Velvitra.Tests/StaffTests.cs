/*
 * Looks up staff data in a seeded database. Abbreviations are found by name or by number, and a
 * number by abbreviation plus password, with -1 for a wrong password. Rights lists are empty when
 * a person has none, and Rechte.Get returns the same as GetRechte. Per-person settings return null
 * when unset.
 */
using Velvitra.Ext.Data;
using Velvitra.Ralmevo.Data;
using Xunit;

namespace Velvitra.Tests
{
    public class StaffTests
    {
        [Fact]
        public void StaffRightsAndSettingsAreLookedUp()
        {
            string strDb = TestDb.CreateSeeded();
            using (var v = new SqlBaseEnv(strDb))
            {
                Assert.Equal("CD", Mitarbeiter.Instance.GetKuerzel(v, "Carl Dorn"));
                Assert.Equal("CD", Mitarbeiter.Instance.GetKuerzel(v, 2));
                Assert.Equal(2, Mitarbeiter.Instance.GetNrByKurzel(v, "CD", "pw2"));
                Assert.Equal(-1, Mitarbeiter.Instance.GetNrByKurzel(v, "CD", "falsch"));

                Assert.Equal(new[] { "Administratorrechte" }, Mitarbeiter.Instance.GetRechte(v, 3));
                Assert.Equal(new[] { "Aufgaben_d", "Eingangspost" }, Mitarbeiter.Instance.GetRechte(v, 2));
                Assert.Empty(Mitarbeiter.Instance.GetRechte(v, 1));
                Assert.Equal(new[] { "Aufgaben_d", "Eingangspost" }, Rechte.Get(v, 2));
                Assert.Equal(new[] { "Administratorrechte" }, Rechte.Get(v, 3));

                Assert.Equal("drei", Settings.Instance.Get(v, "OnlineAkte", 3));
                Assert.Null(Settings.Instance.Get(v, "OnlineAkte", 2));
            }
        }
    }
}
