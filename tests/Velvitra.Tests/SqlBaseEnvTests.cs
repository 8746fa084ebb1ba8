/*
 * Covers SqlBaseEnv, the database wrapper. A transaction is open after construction, Commit keeps
 * the work, and Dispose rolls back anything uncommitted. Other tests check the typed results of
 * ExecVector, ExecVectorNamed and ExecInt, Dapper queries with named parameters, and the SqlBase
 * error codes in DbException. The last test contrasts the shared envs of SqlBaseEnvCached with the
 * private env of SqlBaseEnvInst. Count opens its own env, so it sees only committed rows.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velvitra.Ext.Data;
using Xunit;

namespace Velvitra.Tests
{
    public class SqlBaseEnvTests
    {
        /// <summary>
        /// AkteRow is the Dapper target, with properties that map the NR and AZ columns.
        /// </summary>
        public class AkteRow
        {
            public int Nr { get; set; }
            public string Az { get; set; }
        }

        private static int Count(string strDb, string strTable)
        {
            using (var v = new SqlBaseEnv(strDb))
                return v.InitCmd("select count(*) from " + strTable).ExecInt().Value;
        }

        [Fact]
        public void CommitKeepsWorkAndDisposeRollsBackTheRest()
        {
            string strDb = TestDb.Create();
            using (var v = new SqlBaseEnv(strDb))
            {
                v.InitCmd("insert into AKTEN (NR, AZ) values (:1, :2)", v.CCmdArg(2024000001), v.CCmdArg("1/24")).ExecNonQuery();
                // Commit leaves no open transaction, so a second Commit throws
                // InvalidOperationException. BeginTransaction is needed before further work.
                v.Commit();
                Assert.Throws<InvalidOperationException>(() => v.Commit());
            }
            using (var v = new SqlBaseEnv(strDb))
            {
                v.InitCmd("insert into AKTEN (NR, AZ) values (:1, :2)", v.CCmdArg(2024000002), v.CCmdArg("2/24")).ExecNonQuery();
                // The uncommitted row is visible inside the same env. Dispose rolls it back, so
                // only the committed row counts afterwards.
                Assert.Equal(2, v.InitCmd("select count(*) from AKTEN").ExecInt());
            }
            Assert.Equal(1, Count(strDb, "AKTEN"));
        }

        [Fact]
        public void ExecVectorGivesTheFirstRowTyped()
        {
            string strDb = TestDb.Create();
            var dt = new DateTime(2024, 3, 5, 14, 30, 15);
            using (var v = new SqlBaseEnv(strDb))
            {
                foreach (int nHnr in new[] { 7, 3 })
                    v.InitCmd("insert into HISTORY (HNR, NR, HDAT, HART) values (:1, :2, :3, :4)",
                        v.CCmdArg(nHnr), v.CCmdArg(2024000001), v.CCmdArg(dt), v.CCmdArg("Brief " + nHnr)).ExecNonQuery();

                // The rows go in as 7 then 3, and "order by HNR" puts 3 first. ExecVector returns
                // only that first row, with values typed as int, DateTime and string.
                object[] ao = v.InitCmd("select HNR, HDAT, HART from HISTORY order by HNR").ExecVector();
                Assert.Equal(new object[] { 3, dt, "Brief 3" }, ao);

                // Keys of the named vector match regardless of case: "hart" and "Hnr" both
                // resolve.
                var dict = v.InitCmd("select HNR, HART from HISTORY where HNR = :1", v.CCmdArg(7)).ExecVectorNamed();
                Assert.Equal("Brief 7", dict["hart"]);
                Assert.Equal(7, dict["Hnr"]);

                // When no row matches, the result is null. ExecInt called directly on the env also
                // yields null here.
                Assert.Null(v.InitCmd("select HNR from HISTORY where HNR = :1", v.CCmdArg(99)).ExecVector());
                Assert.Null(v.ExecInt());
            }
        }

        [Fact]
        public void DapperQueryRunsInTheOpenTransaction()
        {
            string strDb = TestDb.Create();
            using (var v = new SqlBaseEnv(strDb))
            {
                v.InitCmd("insert into AKTEN (NR, AZ, SB) values (:1, :2, :3)", v.CCmdArg(2024000123), v.CCmdArg("123/24"), v.CCmdArg("ab")).ExecNonQuery();
                v.InitCmd("insert into AKTEN (NR, AZ, SB) values (:1, :2, :3)", v.CCmdArg(2024000124), v.CCmdArg("124/24"), v.CCmdArg("cd")).ExecNonQuery();

                // The :Sb placeholder is bound from the anonymous object. The query sees rows
                // inserted in the still-open transaction.
                var rows = v.Query<AkteRow>("select NR, AZ from AKTEN where SB = :Sb", new { Sb = "ab" }).ToList();

                Assert.Single(rows);
                Assert.Equal(2024000123, rows[0].Nr);
                Assert.Equal("123/24", rows[0].Az);
            }
        }

        [Fact]
        public void DatabaseErrorsCarrySqlBaseNumbers()
        {
            string strDb = TestDb.Create();
            using (var v = new SqlBaseEnv(strDb))
            {
                v.InitCmd("insert into AKTEN (NR, AZ) values (:1, :2)", v.CCmdArg(1), v.CCmdArg("1/24")).ExecNonQuery();
                // ErrorCode carries the SqlBase number: 805 when a second insert reuses NR 1, and
                // 9268 when the constructor cannot open the database.
                var ex = Assert.ThrowsAny<DbException>(() =>
                    v.InitCmd("insert into AKTEN (NR, AZ) values (:1, :2)", v.CCmdArg(1), v.CCmdArg("9/24")).ExecNonQuery());
                Assert.Equal(805, ex.ErrorCode);
            }
            var exMissing = Assert.ThrowsAny<DbException>(() => new SqlBaseEnv("NOSUCHDB"));
            Assert.Equal(9268, exMissing.ErrorCode);
        }

        [Fact]
        public void CacheHandsOutOneEnvPerConnectionAndInstHasItsOwn()
        {
            string strDb = TestDb.Create();
            SqlBaseEnv vCached;
            // Disposing the holder does not end the cached env. The next holder for the same
            // database gets the same object with a transaction open, but the pending second row is
            // gone, so the count is 1.
            using (var h = new SqlBaseEnvCached(strDb, false))
            {
                vCached = h.V;
                h.V.InitCmd("insert into AKTEN (NR, AZ) values (:1, :2)", h.V.CCmdArg(1), h.V.CCmdArg("1/24")).ExecNonQuery();
                h.V.Commit();
                h.V.BeginTransaction();
                h.V.InitCmd("insert into AKTEN (NR, AZ) values (:1, :2)", h.V.CCmdArg(2), h.V.CCmdArg("2/24")).ExecNonQuery();
            }
            using (var h = new SqlBaseEnvCached(strDb, false))
            {
                Assert.Same(vCached, h.V);
                Assert.True(h.V.HasTransaction);
                Assert.Equal(1, h.V.InitCmd("select count(*) from AKTEN").ExecInt());
            }
            // SqlBaseEnvInst builds its own env, separate from the cache. It sees only the
            // committed row "1/24".
            using (var inst = new SqlBaseEnvInst(strDb, false))
            {
                ISqlBaseEnvHolder h = inst;
                Assert.NotSame(vCached, h.V);
                Assert.Equal("1/24", h.V.InitCmd("select AZ from AKTEN").ExecScalar());
            }

            // While one caller waits for a connection, its holder still gets another one.
            string strOther = TestDb.Create();
            var held = new ManualResetEventSlim();
            var holder = Task.Run(() =>
            {
                using (new SqlBaseEnvCached(strDb, false))
                {
                    held.Set();
                    // The sleep gives the waiter time to block on strDb before the holder asks for
                    // strOther. WaitAll fails the test if that request stays stuck for 10 s.
                    Thread.Sleep(300);
                    using (new SqlBaseEnvCached(strOther, false)) { }
                }
            });
            var waiter = Task.Run(() =>
            {
                held.Wait();
                using (new SqlBaseEnvCached(strDb, false)) { }
            });
            Assert.True(Task.WaitAll(new[] { holder, waiter }, 10000));
        }
    }
}
