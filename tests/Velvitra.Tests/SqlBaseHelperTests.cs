/*
 * Checks the SQL-building and schema helpers of SqlBaseEnv and SqlBaseHelper. These cover insert
 * and select commands derived from DataTable columns, the next key number, and columns, indexes
 * and views that are created only when missing. Further checks cover primary key lookup, removing
 * the password from a connection string, and listing the databases.
 */
using System.Data;
using System.Data.Common;
using Velvitra.Ext.Data;
using Xunit;

namespace Velvitra.Tests
{
    public class SqlBaseHelperTests
    {
        [Fact]
        public void InsertAndSelectCommandsAreBuiltFromADataTable()
        {
            string strDb = TestDb.Create();
            var dt = new DataTable("AKTEN");
            dt.Columns.Add("NR", typeof(int));
            dt.Columns.Add("AZ", typeof(string));
            dt.Columns.Add("RUBRUM", typeof(string));
            using (var v = new SqlBaseEnv(strDb))
            {
                // The second argument names a column to leave out. Parameters take the column
                // names with a colon prefix, and the caller disposes the command.
                using (DbCommand cmdInsert = v.InitNewInsertCmd(dt, "RUBRUM"))
                {
                    Assert.Equal("INSERT INTO AKTEN (NR, AZ) VALUES (:NR, :AZ)", cmdInsert.CommandText);
                    cmdInsert.Parameters["NR"].Value = 2024000005;
                    cmdInsert.Parameters["AZ"].Value = "5/24";
                    Assert.Equal(1, cmdInsert.ExecuteNonQuery());
                }

                // The select command is prepared on the env itself. Its parameter is reached
                // through v["NR"], and CreateDataAdapter fills from it.
                v.InitSelectCmd(dt, "NR = :NR", new[] { "NR" });
                v["NR"].Value = 2024000005;
                var dtResult = new DataTable();
                v.CreateDataAdapter().Fill(dtResult);

                Assert.Equal(1, dtResult.Rows.Count);
                Assert.Equal("5/24", dtResult.Rows[0]["AZ"]);
            }
        }

        [Fact]
        public void NextIndexUsesMaxPlusOneOrTheNextNumberTable()
        {
            string strDb = TestDb.Create();
            using (var v = new SqlBaseEnv(strDb))
            {
                // On an empty table the next index is 1. After HNR 41 it is 42, which is max + 1.
                Assert.Equal(1, v.NextIndex("HISTORY", "HNR"));
                v.InitCmd("insert into HISTORY (HNR) values (:1)", v.CCmdArg(41)).ExecNonQuery();
                Assert.Equal(42, v.NextIndexNewCmd("HISTORY", "HNR"));

                v.InitCmd("insert into NEXTNUMBER (TBNAME, WERT) values ('HISTORY', 100)").ExecNonQuery();
                // With true and a NEXTNUMBER row of 100, the result is 101 and then 102. The
                // counter comes from that table, not from HISTORY's maximum.
                Assert.Equal(101, SqlBaseHelper.NextIndex(v.Conn, "HISTORY", "HNR", true));
                Assert.Equal(102, SqlBaseHelper.NextIndex(v.Conn, "HISTORY", "HNR", true));
            }
        }

        [Fact]
        public void MissingColumnsIndexesAndViewsAreCreatedOnce()
        {
            string strDb = TestDb.Create();
            using (var v = new SqlBaseEnv(strDb))
            {
                Assert.True(v.TableExists("OCRQUEUE"));
                Assert.False(v.TableExists("NOSUCHTABLE"));
                Assert.False(v.ColumnExists("OCRQUEUE", "LOGSCOPE"));

                v.CreateMissingColumn("OCRQUEUE", "LOGSCOPE", "char(254)");
                // The second call does not fail or add anything. The catalogue reports char(254)
                // as CHAR, and TEXTE.FILE as LONGBIN.
                v.CreateMissingColumn("OCRQUEUE", "LOGSCOPE", "char(254)");
                Assert.True(v.ColumnExists("OCRQUEUE", "LOGSCOPE"));
                Assert.Equal("CHAR", v.InitCmd("select COLTYPE from SYSCOLUMNS where TBNAME='OCRQUEUE' and NAME='LOGSCOPE'").ExecScalar());
                Assert.Equal("LONGBIN", v.InitCmd("select COLTYPE from syscolumns where TBNAME='TEXTE' and NAME='FILE'").ExecScalar());

                v.CreateMissingIndex("SB", "AKTEN", "SB", false);
                // A repeated index and one on a missing column are both skipped. Only one new
                // AKTEN_ index is added besides AKTEN_AZ.
                v.CreateMissingIndex("SB", "AKTEN", "SB", false);
                v.CreateMissingIndex("X", "AKTEN", "NOSUCHCOLUMN", false);
                Assert.Equal(1, v.InitCmd("select count(*) from SYSINDEXES where NAME like 'AKTEN_%' and NAME <> 'AKTEN_AZ'").ExecInt());

                v.CreateMissingView("V_SB", "select NR, SB from AKTEN");
                // CreateMissingView returns false when the view exists and keeps the old
                // definition, which is why column SB is still there.
                Assert.False(v.CreateMissingView("V_SB", "select NR from AKTEN"));
                Assert.True(v.ColumnExists("V_SB", "SB"));

                Assert.Equal(new[] { "NR" }, v.GetPrimaryKeys("AKTEN"));
            }
        }

        [Fact]
        public void FilterConnStringDropsThePassword()
        {
            // The Password pair is removed but its separator stays, giving ";;".
            Assert.Equal("Initial Catalog=X;;User=y", SqlBaseHelper.FilterConnString("Initial Catalog=X;Password=abc;User=y"));
            Assert.Equal("Initial Catalog=X", SqlBaseHelper.FilterConnString("Initial Catalog=X"));
        }

        [Fact]
        public void GetDatabasesListsTheDatabasesOfTheSqlIni()
        {
            string strDb = TestDb.Create();
            // GetDatabases lists the freshly created test database.
            Assert.Contains(strDb, SqlBaseEnv.GetDatabases());
        }
    }
}
