using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Velvitra.Tests
{
    /// <summary>
    /// Databases made from sql/ralmevo.sql for the SQLBase stand-in: one sql.ini in a temporary
    /// folder, found through SQLBASE, and a fresh copy of the schema database for each test.
    /// </summary>
    internal static class TestDb
    {
        private static int _nCount;
        private static readonly object _lock = new object();
        private static string _strTemplate;

        public static string Root { get; } = FindRoot();
        public static string SqlBaseDir { get; } = Path.Combine(Path.GetTempPath(), "velvitra-tests-" + Process.GetCurrentProcess().Id);
        public static string DbDir => Path.Combine(SqlBaseDir, "db");

        private static string FindRoot()
        {
            string strDir = Path.GetDirectoryName(typeof(TestDb).Assembly.Location);
            while (!File.Exists(Path.Combine(strDir, "sql", "ralmevo.sql")))
                strDir = Path.GetDirectoryName(strDir);
            return strDir;
        }

        /// <summary>
        /// A new database from the schema; returns its name (the Initial Catalog).
        /// </summary>
        public static string Create()
        {
            lock (_lock)
            {
                if (_strTemplate == null)
                {
                    Directory.CreateDirectory(DbDir);
                    File.WriteAllText(Path.Combine(SqlBaseDir, "sql.ini"), "[dbntsrv]\ndbdir=db\n");
                    Environment.SetEnvironmentVariable("SQLBASE", SqlBaseDir);
                    _strTemplate = Path.Combine(SqlBaseDir, "template.sqlite");
                    Sqlite3(_strTemplate, File.ReadAllText(Path.Combine(Root, "sql", "ralmevo.sql")));
                }
                string strName = "T" + Interlocked.Increment(ref _nCount);
                File.Copy(_strTemplate, Path.Combine(DbDir, strName + ".db"), true);
                return strName;
            }
        }

        /// <summary>
        /// Runs SQL on a database file with the sqlite3 command, as the README does.
        /// </summary>
        public static void Sqlite3(string strFile, string strSql)
        {
            var psi = new ProcessStartInfo("sqlite3", "\"" + strFile + "\"")
            {
                RedirectStandardInput = true,
                UseShellExecute = false,
            };
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Write(strSql);
                p.StandardInput.Close();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("sqlite3 failed on " + strFile);
            }
        }

        /// <summary>
        /// A new database from the schema with the rows of data/seed.sql.
        /// </summary>
        public static string CreateSeeded()
        {
            string strName = Create();
            Exec(strName, File.ReadAllText(Path.Combine(Root, "tests", "Velvitra.Tests", "data", "seed.sql")));
            return strName;
        }

        public static void Exec(string strName, string strSql) => Sqlite3(Path.Combine(DbDir, strName + ".db"), strSql);
    }
}
