/*
 * Runs Sql.Instance's generic Insert, Update and Select on SqlCmd objects against a seeded
 * database. Cmd types int values as Int32 and every other value as String.
 */
using System.Data;
using System.Linq;
using Velvitra.Ext.Data;
using Velvitra.Ralmevo.Data;
using Velvitra.Ralmevo.Dto;
using Xunit;

namespace Velvitra.Tests
{
    public class SqlTests
    {
        private static SqlCmd Cmd(string strSql, params object[] ao)
        {
            var cmd = new SqlCmd { Cmd = strSql };
            foreach (object o in ao)
                cmd.Params.Add(new SqlParam { DbType = o is int ? DbType.Int32 : DbType.String, Value = o });
            return cmd;
        }

        [Fact]
        public void SelectUpdateAndInsertWithNextIndex()
        {
            string strDb = TestDb.CreateSeeded();
            using (var v = new SqlBaseEnv(strDb))
            {
                // Only two values are given for three placeholders. The third, NR, is filled from
                // the next index of AKTEN.NR. The seeded case is 2024000123, so the new row gets
                // 2024000124, which is also returned in NextIndex.
                var insert = Cmd("insert into AKTEN (AZ, RUBRUM, NR) values (:1, :2, :3)", "124/24", "Neu");
                insert.NextIndexTable = "AKTEN";
                insert.NextIndexColumn = "NR";
                SqlInsertResult result = Sql.Instance.Insert(v, insert);
                Assert.Equal(1, result.Rows);
                Assert.Equal(2024000124, result.NextIndex);

                // Update returns true when a row changed and false when no row matches, as with NR
                // 1.
                Assert.True(Sql.Instance.Update(v, Cmd("update AKTEN set SB=:1 where NR=:2", "CD", 2024000124)));
                Assert.False(Sql.Instance.Update(v, Cmd("update AKTEN set SB=:1 where NR=:2", "CD", 1)));

                // Each row is a sequence of column values, turned into an array here for
                // comparison.
                var rows = Sql.Instance.Select(v, Cmd("select NR, AZ, SB from AKTEN where NR > :1 order by NR", 0))
                    .Select(r => r.Cast<object>().ToArray()).ToList();
                Assert.Equal(new object[] { 2024000123, "123/24", "AB" }, rows[0]);
                Assert.Equal(new object[] { 2024000124, "124/24", "CD" }, rows[1]);
            }
        }
    }
}
