/*
 * Runs the to-do store against seeded test databases: adding with a case marker in the text,
 * listing by clerk and date range, modifying and deleting. Each test makes its own database and
 * environment; every add, modify or delete is followed by BeginTransaction before the next step.
 */
using System;
using System.Linq;
using Velvitra.Ext.Data;
using Velvitra.Ralmevo.Data;
using Velvitra.Ralmevo.Dto;
using Xunit;

namespace Velvitra.Tests
{
    public class TodosTests
    {
        /// <summary>
        /// All to-dos fall on this day unless a test moves them, so the day range Due.Date to the
        /// next day picks them up.
        /// </summary>
        private static readonly DateTime Due = new DateTime(2024, 6, 10, 9, 30, 0);

        private static Frist ToDo(string strText, string strSB = "AB", string strNotizen = "") => new Frist
        {
            Text = strText,
            Notizen = strNotizen,
            SB = strSB,
            Datum = Due,
            ZuletztGeaendertAm = new DateTime(2024, 6, 1, 12, 0, 0),
            Status = "offen",
            Privat = "N",
            Prioritaet = "normal",
        };

        /// <summary>
        /// Returns the FRNR the add gave and starts a transaction on the environment afterwards.
        /// </summary>
        private static int Add(SqlBaseEnv v, Frist frist)
        {
            int nFrNr = Todos.Instance.Add(v, frist, frist.SB);
            v.BeginTransaction();
            return nFrNr;
        }

        [Fact]
        public void AddPicksTheCaseFromTheMarkerAndGetJoinsNotesAndReminder()
        {
            string strDb = TestDb.CreateSeeded();
            // 254 characters of notes plus more, so the stored notes are longer than 254
            // characters.
            string strNotes = new string('n', 254) + "Rest der Notiz";
            DateTime dtReminder = DateTime.Now.AddDays(2).Date.AddHours(8);
            using (var v = new SqlBaseEnv(strDb))
            {
                var todo = ToDo("Rückruf *123/24 Mandant", strNotizen: strNotes);
                todo.ErinnerungsDatum = dtReminder;
                todo.Gespraechspartner = "Herr Müller";
                int nFrNr = Add(v, todo);

                Frist f = Todos.Instance.Get(v, nFrNr, "AB", true);
                // The marker *123/24 is expected to become case number 2024000123 and to be cut
                // from the text, leaving the double space.
                Assert.Equal(2024000123, f.Nr);
                Assert.Equal("Rückruf  Mandant", f.Text);
                Assert.Equal(3, f.KZ);
                Assert.Equal(Due, f.Datum);
                Assert.Equal(dtReminder, f.ErinnerungsDatum);
                // Get with the extra-info flag appends a separator, the case reference and the
                // caption from the seeded case to the notes.
                Assert.Equal(strNotes + "\r\n----------\r\nAktenzeichen: 123/24\r\nRubrum: Müller ./. Schmidt", f.Notizen);
                Assert.False(string.IsNullOrEmpty(f.RowId));
                Assert.Equal("Aufgabe", v.InitCmd("select ART from FRISTENHISTORY where FRNR=:1", v.CCmdArg(nFrNr)).ExecScalar());

                // Before DB version 4.1 there are no reminders, before 4.0 a shorter history.
                v.InitCmd("update RELEASE set VERSION=3.9").ExecNonQuery();
                var old = ToDo("alt *999/24");
                old.ErinnerungsDatum = dtReminder;
                int nOld = Add(v, old);
                // After the version drop the to-do with marker *999/24 has case number 0, the
                // message count stays at the single one from the first add, and its history row
                // has no ART.
                Assert.Equal(0, Todos.Instance.Get(v, nOld, "AB").Nr);
                Assert.Equal(1, v.InitCmd("select count(*) from NACHRICHTEN").ExecInt());
                Assert.Equal(DBNull.Value, v.InitCmd("select ART from FRISTENHISTORY where FRNR=:1", v.CCmdArg(nOld)).ExecScalar());
            }
        }

        [Fact]
        public void GetListsAClerksToDosOrACasesTasks()
        {
            string strDb = TestDb.CreateSeeded();
            using (var v = new SqlBaseEnv(strDb))
            {
                var mine = ToDo("meine *123/24");
                Add(v, mine);
                var done = ToDo("erledigt");
                done.Status = "erledigt";
                Add(v, done);
                int nPool = Add(v, ToDo("für alle", "CD"));
                v.InitCmd("update FRISTEN set KUERZEL='Pool' where FRNR=:1", v.CCmdArg(nPool)).ExecNonQuery();
                Add(v, ToDo("von CD", "CD"));
                var later = ToDo("später");
                later.Datum = Due.AddDays(30);
                Add(v, later);

                DateTime dtStart = Due.Date, dtEnd = Due.Date.AddDays(1);
                // With defaults only AB's open to-do on that day is listed: the done one, the pool
                // one, CD's and the one 30 days later are left out.
                Assert.Equal(new[] { "meine " }, Todos.Instance.Get(v, "AB", dtStart, dtEnd).Select(f => f.Text));
                // Shown done and pool entries add two to AB's own, giving three.
                Assert.Equal(3, Todos.Instance.Get(v, "AB", dtStart, dtEnd, bShowErledigte: true, bShowPool: true).Count);

                // Listing by case number with bOnlyToDos false finds the one to-do for 2024000123,
                // with its notes extended by the case information.
                Frist task = Todos.Instance.Get(v, "AB", dtStart, dtEnd, bShowExtraInfo: true, bOnlyToDos: false, nNr: 2024000123).Single();
                Assert.Equal("meine ", task.Text);
                Assert.Contains("Aktenzeichen: 123/24", task.Notizen);
                Assert.Empty(Todos.Instance.Get(v, "AB", dtStart, dtEnd, bOnlyToDos: false));
            }
        }

        [Fact]
        public void ModifyStoresTheChangesWithoutTheExtraInfo()
        {
            string strDb = TestDb.CreateSeeded();
            using (var v = new SqlBaseEnv(strDb))
            {
                var todo = ToDo("*123/24 Schriftsatz");
                todo.ErinnerungsDatum = DateTime.Now.AddDays(1);
                int nFrNr = Add(v, todo);
                // A case without a caption is no hindrance.
                v.InitCmd("update AKTEN set RUBRUM=null where NR=2024000123").ExecNonQuery();

                Frist f = Todos.Instance.Get(v, nFrNr, "AB", true);
                f.Text = "Schriftsatz fertig";
                // f.Notizen holds the extra info from Get, so the assertion below checks that
                // Modify stores only the 300 new characters.
                f.Notizen = new string('a', 300) + f.Notizen;
                f.ErinnerungsDatum = DateTime.Now.AddDays(-1);
                f.Status = "erledigt";
                Todos.Instance.Modify(v, f, "AB");
                v.BeginTransaction();

                Frist g = Todos.Instance.Get(v, nFrNr, "AB");
                Assert.Equal("Schriftsatz fertig", g.Text);
                Assert.Equal("erledigt", g.Status);
                Assert.Equal(new string('a', 300), g.Notizen);
                // A reminder set in the past comes back as DateTime.MinValue.
                Assert.Equal(DateTime.MinValue, g.ErinnerungsDatum);
                // Two history rows for this to-do: one from the add, one from the modify.
                Assert.Equal(2, v.InitCmd("select count(*) from FRISTENHISTORY where FRNR=:1", v.CCmdArg(nFrNr)).ExecInt());
            }
        }

        [Fact]
        public void DeleteIsForTheClerkAndThoseWithTheRight()
        {
            string strDb = TestDb.CreateSeeded();
            using (var v = new SqlBaseEnv(strDb))
            {
                int[] anFrNr = Enumerable.Range(0, 4).Select(i => Add(v, ToDo("Aufgabe " + i))).ToArray();
                Func<int, int?> count = nFrNr => v.InitCmd("select count(*) from FRISTEN where FRNR=:1", v.CCmdArg(nFrNr)).ExecInt();

                // XY is neither the to-do's clerk nor among those who may delete it, so the row
                // stays.
                Todos.Instance.Delete(v, anFrNr[0], "XY");
                Assert.Equal(1, count(anFrNr[0]));

                Todos.Instance.Delete(v, anFrNr[0], "AB");
                v.BeginTransaction();
                Todos.Instance.Delete(v, anFrNr[1], "CD");
                v.BeginTransaction();
                Todos.Instance.Delete(v, anFrNr[2], "EF");
                v.BeginTransaction();
                // AB as clerk, and CD and EF, each remove their to-do; the fourth is never deleted
                // and remains.
                Assert.Equal(new int?[] { 0, 0, 0, 1 }, anFrNr.Select(count));
            }
        }
    }
}
