/*
 * Checks History and Posteingang on a freshly seeded database for case number Akte. Entry builds a
 * HistoryEntryAdd with a fixed date, type, file, user AB and participant 10, and only the text,
 * inbox flags and online visibility vary. The tests confirm which tables Add writes to: HISTORY,
 * KAT_HNR, HISTORY_ACCESS, POSTEINGANG, VORGELEGT and HISTORY_EINGANG. They also show how Add
 * copes when some tables are dropped, and which entries participants and staff may read.
 */
using System;
using System.Linq;
using Velvitra.Ext.Data;
using Velvitra.Ralmevo.Data;
using Velvitra.Ralmevo.Dto;
using Xunit;

namespace Velvitra.Tests
{
    public class HistoryTests
    {
        /// <summary>
        /// The seeded database contains this case. Adding an entry for a case number that is not
        /// there throws ApplicationException.
        /// </summary>
        private const int Akte = 2024000123;

        private static HistoryEntryAdd Entry(string strText, ePosteingang posteingang, bool bVisibleOnline = false) => new HistoryEntryAdd
        {
            Akte = Akte,
            Dat = new DateTime(2024, 5, 6, 7, 8, 9),
            Art = "Brief",
            Text = strText,
            Datei = "brief.pdf",
            Benutzer = "AB",
            BetNr = 10,
            Posteingang = posteingang,
            VisibleOnline = bVisibleOnline,
        };

        private static object Scalar(SqlBaseEnv v, string strSql) => v.InitCmd(strSql).ExecScalar();

        [Fact]
        public void AddFilesALongEntryIntoTheClerksInbox()
        {
            string strDb = TestDb.CreateSeeded();
            // The text is over 250 characters. The inbox and GetEntry both return it in full.
            string strText = new string('x', 250) + " Ende des Briefs";
            using (var v = new SqlBaseEnv(strDb))
            {
                int nHnr = History.Instance.Add(v, Entry(strText, ePosteingang.SB, true));

                // In a fresh database the first entry gets HNR 1. Because it is visible online,
                // participant 10 goes into HISTORY.BETNR and HISTORY_ACCESS, while KNR stays null.
                Assert.Equal(1, nHnr);
                Assert.Equal(10, Scalar(v, "select BETNR from HISTORY where HNR=1"));
                Assert.Equal(DBNull.Value, Scalar(v, "select KNR from HISTORY where HNR=1"));
                Assert.Equal((short)5, Scalar(v, "select KATNR from KAT_HNR where HNR=1"));
                Assert.Equal(10, Scalar(v, "select BETNR from HISTORY_ACCESS where HNR=1"));
                Assert.Equal("Onlineakte", Scalar(v, "select VERSENDUNGSART from POSTEINGANG where HNR=1"));
                // The SB flag adds a VORGELEGT row from "oA" to the entry's user AB.
                Assert.Equal(new object[] { "oA", "AB" }, v.InitCmd("select VON, AN from VORGELEGT where HNR=1").ExecVector());

                InboxEntry inbox = Posteingang.Instance.Get(v, 1).Single();
                Assert.Equal(strText, inbox.Text);
                Assert.Equal(strText, History.Instance.GetEntry(v, nHnr, 10).Text);
                Assert.Equal("123/24", inbox.Az);
                Assert.Equal("Anna Berger", inbox.Name);
                Assert.Empty(Posteingang.Instance.Get(v, 2));
                // Get(v, 1) yields exactly this entry and Get(v, 2) yields nothing. Any value
                // beyond those, such as 99, throws ArgumentOutOfRangeException.
                Assert.Throws<ArgumentOutOfRangeException>(() => Posteingang.Instance.Get(v, 99));
            }
        }

        [Fact]
        public void AddFollowsTheTablesAndFlagsOfTheDatabase()
        {
            string strDb = TestDb.CreateSeeded();
            // Add still succeeds after these two tables are dropped.
            TestDb.Exec(strDb, "drop table VORGELEGT; drop table KATEGORIEN;");
            using (var v = new SqlBaseEnv(strDb))
            {
                int nHnr = History.Instance.Add(v, Entry("kurz", ePosteingang.SB | ePosteingang.All));

                // Without those tables, KNR is stored as -1. An entry that is not online-visible
                // leaves BETNR null. SB together with All writes the client name into
                // HISTORY_EINGANG, and a short text leaves HISTORYHTEXT empty.
                Assert.Equal(-1, Scalar(v, "select KNR from HISTORY where HNR=" + nHnr));
                Assert.Equal(DBNull.Value, Scalar(v, "select BETNR from HISTORY where HNR=" + nHnr));
                Assert.Equal("Anna Berger", Scalar(v, "select NAME from HISTORY_EINGANG where HNR=" + nHnr));
                Assert.Equal(0, Scalar(v, "select count(*) from HISTORYHTEXT"));

                var entry = Entry("kurz", ePosteingang.None);
                entry.Akte = 2024000999;
                Assert.Throws<ApplicationException>(() => History.Instance.Add(v, entry));
            }
        }

        [Fact]
        public void ParticipantsSeeOnlyTheirEntriesAndStaffSeeAll()
        {
            string strDb = TestDb.CreateSeeded();
            using (var v = new SqlBaseEnv(strDb))
            {
                int nVisible = History.Instance.Add(v, Entry("für den Mandanten", ePosteingang.None, true));
                v.BeginTransaction();
                int nHidden = History.Instance.Add(v, Entry("intern", ePosteingang.None));

                // Participant 10 sees only the online-visible entry, and it has a read date set.
                // Participant 11 sees none, and GetEntry returns null for an entry the participant
                // may not see.
                HistoryEntry h = History.Instance.Get(v, Akte, 10).Single();
                Assert.Equal(nVisible, h.HNr);
                Assert.Equal("für den Mandanten", h.Text);
                Assert.NotNull(h.Gelesen);
                Assert.Empty(History.Instance.Get(v, Akte, 11));
                Assert.Equal("brief.pdf", History.Instance.GetEntry(v, nVisible, 10).Datei);
                Assert.Null(History.Instance.GetEntry(v, nHidden, 10));

                // Staff get every entry of the case, each with a non-empty RowId, whatever its
                // online visibility.
                var all = History.Instance.GetForMitarbeiter(v, Akte).ToList();
                Assert.Equal(2, all.Count);
                Assert.All(all, e => Assert.False(string.IsNullOrEmpty(e.RowId)));
                Assert.Equal("brief.pdf", History.Instance.GetFileName(v, nHidden));

                // Without HISTORY_ACCESS, ADVONET decides what participants see.
                v.InitCmd("drop table HISTORY_ACCESS").ExecNonQuery();
                // ADVONET=1 makes the hidden entry visible to participant 11. Its read date is
                // then DateTime.MinValue.
                v.InitCmd("update HISTORY set ADVONET=1 where HNR=:1", v.CCmdArg(nHidden)).ExecNonQuery();
                Assert.Equal(nHidden, History.Instance.Get(v, Akte, 11).Single().HNr);
                Assert.Equal(DateTime.MinValue, History.Instance.GetEntry(v, nHidden, 11).Gelesen);
            }
        }

        [Fact]
        public void GetOrdnerBuildsTheFolderTree()
        {
            string strDb = TestDb.CreateSeeded();
            // Rows with HNR 0 are folders, each with a level, number, name and order (LFD). Rows
            // with an HNR and a null level place entries 7 and 8 in folder 2.
            TestDb.Exec(strDb, "insert into HISTORY_TREE (NR, HNR, EBENE, ORDNERNR, ORDNERNAME, LFD) values " +
                "(2024000123, 0, 1, 1, 'Schriftverkehr', 1), (2024000123, 0, 2, 2, 'Gericht', 2), (2024000123, 0, 1, 3, 'Rechnungen', 3), " +
                "(2024000123, 7, NULL, 2, NULL, 4), (2024000123, 8, NULL, 2, NULL, 5);");
            using (var v = new SqlBaseEnv(strDb))
            {
                var folders = History.Instance.GetOrdner(v, Akte);

                // Folders come back in LFD order. Master is 0 on level 1. "Gericht" is on level 2
                // directly after folder 1, so its Master is 1.
                Assert.Equal(new[] { "Schriftverkehr", "Gericht", "Rechnungen" }, folders.Select(o => o.Name));
                Assert.Equal(new short[] { 0, 1, 0 }, folders.Select(o => o.Master));
                Assert.Equal(new[] { 7, 8 }, folders[1].HNr);
                // A folder without entries has a null HNr list rather than an empty one.
                Assert.Null(folders[0].HNr);
            }
        }
    }
}
