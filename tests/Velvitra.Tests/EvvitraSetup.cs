/*
 * Prepares one Evvitra test: a seeded database, a unique ini section, temporary folders, the
 * written Evvitra.ini and initialised Evvitra databases. The test then adds files with SrcFile,
 * lets the service work inside RunUntil, and reads results with Scalar, Row and Log. Database and
 * folders are new per instance, but Evvitra.ini and Evvitra's singletons are shared by the
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Velvitra.Ext.Data;
using Xunit;
using EvvitraService = Velvitra.Evvitra.Evvitra;
using EvvitraUtils = Velvitra.Evvitra.Utils;

namespace Velvitra.Tests
{
    /// <summary>
    /// Evvitra's settings, folders and seeded database for one test. Evvitra reads Evvitra.ini
    /// beside its exe once per process, so the Evvitra tests run one after another.
    /// </summary>
    internal sealed class EvvitraSetup
    {
        /// <summary>
        /// The counter gives every instance its own section name, Scan1, Scan2 and so on.
        /// </summary>
        private static int _nCount;

        /// <summary>SQL for location 'Kanzlei' whose cases of clerk AB (staff 1) go to folder {0}.</summary>
        public const string CaseFolder =
            "insert into STANDORTE (BEZEICHNUNG, AKTE, AKTENORDNER) values ('Kanzlei', 0, NULL);\n" +
            "insert into PFADE (MNR, STANDORT, STANDARDORDNER) values (1, 'Kanzlei', '{0}');\n";

        public string Db { get; }
        public string Section { get; }
        public string Src { get; }
        public string Dest { get; }
        public string LogDir { get; }

        /// <summary>
        /// The default global line keeps a missing source folder from stopping the service; a test
        /// passes "" to check the stop.
        /// </summary>
        public EvvitraSetup(string strKeys, string strGlobal = "DontExitOnSourceDirError=1")
        {
            Db = TestDb.CreateSeeded();
            Section = "Scan" + Interlocked.Increment(ref _nCount);
            // Only Src is created here; Dest and LogDir are left to Evvitra, which is why Log
            // allows a missing LogDir.
            string strRoot = Path.Combine(Path.GetTempPath(), "evvitra-tests-" + Guid.NewGuid().ToString("N"));
            Src = Path.Combine(strRoot, "src");
            Dest = Path.Combine(strRoot, "akten");
            LogDir = Path.Combine(strRoot, "log");
            Directory.CreateDirectory(Src);
            WriteIni($"[global]\nFileSizeCheckTime=100\n{strGlobal}\n\n[{Section}]\nSourceDir={Src}\nDestDir={Dest}\n" +
                $"LogFile={Path.Combine(LogDir, "evvitra.log")}\nDatabase={Db}\nFileTypes=pdf tif\n{strKeys}\n");
            // InitDatabases must succeed for the new section before any test work starts.
            Assert.True(EvvitraUtils.InitDatabases("9.9.9.9"));
        }

        /// <summary>Evvitra.ini beside Evvitra.exe.</summary>
        public static string IniFile => Path.ChangeExtension(typeof(EvvitraService).Assembly.Location, ".ini");

        /// <summary>Writes Evvitra.ini and has Evvitra read it again.</summary>
        public static void WriteIni(string strIni)
        {
            File.WriteAllText(IniFile, strIni);
            EvvitraUtils.Settings.ReadSettings();
        }

        public string SrcFile(string strName, byte[] content)
        {
            string strPath = Path.Combine(Src, strName);
            File.WriteAllBytes(strPath, content);
            return strPath;
        }

        /// <summary>Runs Evvitra's timer until done holds, or fails after a while.</summary>
        public void RunUntil(Func<bool> done, int nTimeoutMs = 15000)
        {
            // Stop runs in finally, so the timer does not go on into the next test even when the
            // wait fails.
            EvvitraService.Instance.Start();
            try
            {
                var sw = Stopwatch.StartNew();
                while (!done())
                {
                    // On timeout, the failure message carries Evvitra's whole log.
                    Assert.True(sw.ElapsedMilliseconds < nTimeoutMs, "Evvitra did not finish in time. Log:\n" + Log);
                    Thread.Sleep(50);
                }
            }
            finally
            {
                EvvitraService.Instance.Stop();
            }
        }

        public object Scalar(string strSql)
        {
            // Each query opens its own connection, so values are current and no connection stays
            // open while Evvitra runs.
            using (var v = new SqlBaseEnv(Db))
                return v.InitCmd(strSql).ExecScalar();
        }

        public object[] Row(string strSql)
        {
            using (var v = new SqlBaseEnv(Db))
                return v.InitCmd(strSql).ExecVector();
        }

        /// <summary>
        /// FileShare.ReadWrite lets the log be read while Evvitra may still hold it open for
        /// writing; the text of every file in LogDir is joined.
        /// </summary>
        public string Log => !Directory.Exists(LogDir) ? "" : string.Concat(Directory.GetFiles(LogDir).Select(f =>
        {
            using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
                return sr.ReadToEnd();
        }));
    }
}
