/*
 * Tests the participant store against a seeded test database: inviting a participant, activating
 * that invitation and logging in, and reading participants with their contacts, cases and filtered
 * lists. Each test builds its own seeded database. The participant numbers, texts and orders
 * asserted therefore depend only on that seed and on the rows the test adds itself.
 */
using System;
using System.Linq;
using Velvitra.Ext.Data;
using Velvitra.Ralmevo.Data;
using Xunit;

namespace Velvitra.Tests
{
    public class BeteiligteTests
    {
        [Fact]
        public void InvitedParticipantActivatesAndLogsIn()
        {
            string strDb = TestDb.CreateSeeded();
            using (var v = new SqlBaseEnv(strDb))
            {
                // Invite hands back four values through out parameters: the activation id, an
                // eight-character code, the mail address and the salutation line for the
                // invitation.
                Beteiligte.Instance.Invite(v, 10, out string strGuid, out string strCode, out string strMail, out string strAnrede);
                Assert.Equal("hans@example.org", strMail);
                Assert.Equal("Sehr geehrter Herr Dr. Müller,", strAnrede);
                Assert.Equal(8, strCode.Length);

                DateTime dtMin = DateTime.Now.AddHours(-1);
                // A wrong code must be rejected with the wrong-activation-id message and must
                // leave the invitation usable, since the correct code is activated with the same
                // id right after.
                var exCode = Assert.Throws<InvalidOperationException>(() =>
                    Beteiligte.Instance.ActivateUser(v, 10, strGuid, "falsch", "hans", "Passwort1", dtMin));
                Assert.StartsWith("Falsche Aktivierungs-Id", exCode.Message);

                Beteiligte.Instance.ActivateUser(v, 10, strGuid, strCode, "hans", "Passwort1", dtMin);
                v.BeginTransaction();

                // The password check is case sensitive: the same name with a lowercase first
                // letter yields -1, the not-found result.
                Assert.Equal(10, Beteiligte.Instance.GetBetNrByPW(v, "hans", "Passwort1"));
                Assert.Equal(-1, Beteiligte.Instance.GetBetNrByPW(v, "hans", "passwort1"));
                // GetBetNr accepts the stored OAHASH value where GetBetNrByPW takes the plain
                // password, and both resolve to participant 10.
                string strHash = v.InitCmd("select OAHASH from BETEILIGTE where BETNR=10").ExecScalar() as string;
                Assert.Equal(10, Beteiligte.Instance.GetBetNr(v, "hans", strHash));
                // After a successful activation the invitation code column is reset to NULL, so
                // the same code cannot activate twice.
                Assert.Equal(DBNull.Value, v.InitCmd("select OAINVITATIONCODE from BETEILIGTE where BETNR=10").ExecScalar());

                // Participant 11 gets a valid invitation, so its activation can fail only because
                // participant 10 already holds the user name.
                Beteiligte.Instance.Invite(v, 11, out strGuid, out strCode, out _, out _);
                var exUser = Assert.Throws<InvalidOperationException>(() =>
                    Beteiligte.Instance.ActivateUser(v, 11, strGuid, strCode, "hans", "x", dtMin));
                Assert.Equal("Der Benutzername existiert bereits.", exUser.Message);

                // Without an address and a mail address the invitation says what is missing.
                v.InitCmd("insert into BETEILIGTE (BETNR, NAME) values (13, 'Ohne Anschrift')").ExecNonQuery();
                // This failure is an ApplicationException, unlike the InvalidOperationException of
                // a failed activation.
                var exMail = Assert.Throws<ApplicationException>(() => Beteiligte.Instance.Invite(v, 13, out _, out _, out _, out _));
                Assert.Equal("Zu dem Beteiligten konnte keine Mail-Adresse gefunden werden.", exMail.Message);
            }
        }

        [Fact]
        public void ParticipantsAreReadWithTheirContactsAndCases()
        {
            string strDb = TestDb.CreateSeeded();
            // The hide entry for participant 11 in case 2024000123 is written before the
            // connection opens, and getBetAkt below is expected to return participant 10 alone.
            TestDb.Exec(strDb, "insert into ADVONET_HIDEBET (NR, BETNR) values (2024000123, 11);");
            using (var v = new SqlBaseEnv(strDb))
            {
                // One call fills the address, business phone, mail, the communication list in seed
                // order, the single contact person and the single case link with its file number
                // and storage value.
                var b = Beteiligte.Instance.getBeteiligterComplex(v, 10);
                Assert.Equal("Hans", b.Vorname);
                Assert.Equal("Berlin", b.Ort);
                Assert.Equal("030 123", b.TelGesch);
                Assert.Equal("hans@example.org", b.Email);
                Assert.Equal(new[] { "Telefon", "E-Mail" }, b.kommunikation.Select(k => k.Art));
                var kp = b.kontaktpersonen.Single();
                Assert.Equal("Otto Klein", kp.name);
                Assert.Equal("Weg 3", kp.strasse);
                var beteiligung = b.beteiligungen.Single();
                Assert.Equal("Mandant", beteiligung.BeteiligtenArt);
                Assert.Equal("123/24", beteiligung.Akte.Az);
                Assert.Equal((short)1, beteiligung.Akte.Ablage);
                // An unknown number gives null rather than an exception.
                Assert.Null(Beteiligte.Instance.Get(v, 99));

                // Rows come in descending BETNR order (12 before 10). The third argument, 1, cuts
                // the list to its first row. With the fourth argument, 12, and a count of 0, only
                // numbers below 12 come back: 11, then 10.
                Assert.Equal(new[] { 12, 10 }, Beteiligte.Instance.getBeteiligte(v, "ADRESSE.ORT = 'Berlin'").Select(x => x.BetNr));
                Assert.Equal(new[] { 12 }, Beteiligte.Instance.getBeteiligte(v, "ADRESSE.ORT = 'Berlin'", 1).Select(x => x.BetNr));
                Assert.Equal(new[] { 11, 10 }, Beteiligte.Instance.getBeteiligte(v, "", 0, 12).Select(x => x.BetNr));

                var betakt = Beteiligte.Instance.getBetAkt(v, 2024000123).Single();
                Assert.Equal(10, betakt.betnr);
                Assert.Equal("Kläger", betakt.stellung);
                Assert.Equal("Müller", betakt.beteiligter.Name);

                // Both parts are trimmed and joined with one space; a null first name yields the
                // last name alone, with no leading space.
                Assert.Equal("Hans Müller", Beteiligte.Instance.BuildBetaktName(" Hans ", "Müller "));
                Assert.Equal("Müller", Beteiligte.Instance.BuildBetaktName(null, "Müller"));
            }
        }
    }
}
