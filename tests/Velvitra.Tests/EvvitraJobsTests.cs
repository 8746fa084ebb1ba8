/*
 * Exercises Evvitra's further jobs: the XML import with its SQL commands, storing documents in the
 * database, reading file numbers from PDF text, PDF/A conversion, the OCR queue with its retry
 * limit and shutdown, and the staff cache. QueuePass calls the queue's private Worker once,
 * synchronously, instead of waiting for its task. OnPath and FakeGallaLor place an executable
 * where process start finds it and return the value the caller restores in finally. These tests
 * share the singletons OcrWorkingQueue.Instance, DBCache.Instance and EvvitraService.Instance, and
 * the process-wide PATH and current folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Evvitra.Common;
using Syncfusion.Pdf.Parsing;
using Velvitra.Evvitra;
using Xunit;
using EvvitraService = Velvitra.Evvitra.Evvitra;
using EvvitraUtils = Velvitra.Evvitra.Utils;

namespace Velvitra.Tests
{
    /// <summary>
    /// Evvitra's XML import, database storage, reference search, PDF/A, OCR queue and staff
    /// cache, through the components that its Worker starts.
    /// </summary>
    [Collection("Evvitra")]
    public class EvvitraJobsTests
    {
        /// <summary>One pass of the queue's worker, as its task runs it every 30 seconds.</summary>
        private static void QueuePass(OcrWorkingQueue queue) =>
            typeof(OcrWorkingQueue).GetMethod("Worker", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(queue, null);

        /// <summary>Puts the folder of a GallaLor.exe with its run bit on PATH, as Mono needs it.</summary>
        private static string OnPath(string strExe)
        {
            // WaitForExit makes sure the run bit is set before anything starts the file. The old
            // PATH is returned so the caller can put it back.
            Process.Start("chmod", "+x \"" + strExe + "\"").WaitForExit();
            string strPath = Environment.GetEnvironmentVariable("PATH");
            // Putting the folder in front makes this GallaLor.exe win over any other of the same
            // name further along PATH.
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(strExe) + Path.PathSeparator + strPath);
            return strPath;
        }

        /// <summary>
        /// A GallaLor.exe that runs strScript, in a new current folder, where Mono looks for it
        /// first; returns the current folder before.
        /// </summary>
        private static string FakeGallaLor(string strScript)
        {
            // A fresh folder per call keeps scripts of different tests apart.
            string strDir = Path.Combine(Path.GetTempPath(), "fake-ocr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strDir);
            // The shebang line lets the shell run the script; the script receives the tool's
            // arguments, and $2 is used below as its output file.
            File.WriteAllText(Path.Combine(strDir, "GallaLor.exe"), "#!/bin/sh\n" + strScript + "\n");
            Process.Start("chmod", "+x \"" + Path.Combine(strDir, "GallaLor.exe") + "\"").WaitForExit();
            string strCwd = Environment.CurrentDirectory;
            // The current folder is process-wide, so every caller restores it in finally.
            Environment.CurrentDirectory = strDir;
            return strCwd;
        }

        [Fact]
        public void AnXmlFileImportsItsDocumentAndRunsItsCommands()
        {
            // The prefix i maps to urn:import, and the XPath variables fill SrcFile, AkteNr and
            // Betreff. SqlCommand1 uses the $NextIndex(HISTORY, HNR)$ marker and %name%
            // placeholders, including the DestFile the import chooses.
            var e = new EvvitraSetup("XmlFileExtension=xml\nXmlNameSpace=i=urn:import\nXPathVar_SrcFile=string(/i:Import/i:Datei)\n" +
                "XPathVar_AkteNr=number(/i:Import/i:Akte)\nXPathVar_Betreff=string(/i:Import/i:Betreff)\n" +
                "SqlCommand1=insert into HISTORY (HNR, NR, DATEI, HART) values ($NextIndex(HISTORY, HNR)$, %AkteNr%, '%DestFile%', '%Betreff%')\n" +
                "SqlCommand2=update AKTEN set WEGEN='%Betreff%' where NR=%AkteNr%");
            string strCaseDir = Path.Combine(e.Dest, "AB");
            // The existing HISTORY row with HNR 41 makes NextIndex give 42, the row checked below.
            TestDb.Exec(e.Db, string.Format(EvvitraSetup.CaseFolder, strCaseDir) + "insert into HISTORY (HNR) values (41);");
            string strDoc = e.SrcFile("brief.pdf", TestImages.TextPdf("Brief"));
            string strXml = e.SrcFile("brief.xml", System.Text.Encoding.UTF8.GetBytes(
                $"<Import xmlns=\"urn:import\"><Datei>{strDoc}</Datei><Akte>2024000123</Akte><Betreff>Klage</Betreff></Import>"));
            // leer.xml names no Datei, so it yields neither a source nor a destination file; the
            // import logs that and leaves the file in place.
            string strBad = e.SrcFile("leer.xml", System.Text.Encoding.UTF8.GetBytes("<Import xmlns=\"urn:import\"><Akte>2024000123</Akte></Import>"));

            e.RunUntil(() => !File.Exists(strXml) && e.Log.Contains("weder Quelldatei noch Zieldatei"));

            string strCopy = Path.Combine(strCaseDir, "Scan00000001.pdf");
            // The document is moved rather than copied: it is gone from the source folder and
            // present in the case folder.
            Assert.False(File.Exists(strDoc));
            Assert.True(File.Exists(strCopy));
            Assert.Equal(new object[] { 2024000123, strCopy, "Klage" }, e.Row("select NR, DATEI, HART from HISTORY where HNR=42"));
            Assert.Equal("Klage", e.Scalar("select WEGEN from AKTEN"));
            Assert.True(File.Exists(strBad));
        }

        [Fact]
        public void AnXmlImportThatFailsKeepsItsFiles()
        {
            // This import gives both SrcFile and DestFile, and SqlCommand1 updates a table the
            // database does not have.
            var e = new EvvitraSetup("XmlFileExtension=xml\nXPathVar_SrcFile=string(/Import/Datei)\nXPathVar_DestFile=string(/Import/Ziel)\n" +
                "SqlCommand1=update NICHTDA set WERT=1");
            // No folder can be made below a file, and the command names no table.
            string strDoc1 = e.SrcFile("eins.pdf", TestImages.TextPdf("Eins"));
            // The target lies below the PDF itself, so its folder cannot be created.
            string strXml1 = e.SrcFile("eins.xml", System.Text.Encoding.UTF8.GetBytes($"<Import><Datei>{strDoc1}</Datei><Ziel>{strDoc1}/akte/eins.pdf</Ziel></Import>"));
            string strDoc2 = e.SrcFile("zwei.pdf", TestImages.TextPdf("Zwei"));
            string strXml2 = e.SrcFile("zwei.xml", System.Text.Encoding.UTF8.GetBytes($"<Import><Datei>{strDoc2}</Datei></Import>"));

            // The wait needs both logged failures, one for the folder and one for the SQL
            // commands.
            e.RunUntil(() => e.Log.Contains("konnte nicht angelegt werden") && e.Log.Contains("Die SQL-Befehle zu"));

            // Each failure keeps both the XML and its document, and nothing reaches Dest.
            Assert.All(new[] { strDoc1, strXml1, strDoc2, strXml2 }, f => Assert.True(File.Exists(f), f));
            Assert.Empty(Directory.GetFiles(e.Dest));
        }

        [Fact]
        public void DocumentsAreStoredInTheDatabase()
        {
            // With StoreDocumentsInDatabase, HISTORY keeps only the file name with DATABASE 1, and
            // the bytes go to TEXTE under KZ 4.
            var e = new EvvitraSetup("StoreDocumentsInDatabase=1");
            TestDb.Exec(e.Db, string.Format(EvvitraSetup.CaseFolder, e.Dest));
            byte[] pdf = TestImages.TextPdf("Im Archiv");
            e.SrcFile("2024000123.pdf", pdf);

            e.RunUntil(() => e.Scalar("select count(*) from TEXTE") as int? == 1);

            Assert.Equal(new object[] { "2024000123.pdf", (short)1, 2024000123 }, e.Row("select DATEI, DATABASE, NR from HISTORY"));
            Assert.Equal(new object[] { "2024000123.pdf", pdf }, e.Row("select DATEI, FILE from TEXTE where KZ=4"));
            Assert.Empty(Directory.GetFiles(e.Src));

            // InitPhysDatei writes the stored document out to PhysDatei, whose bytes must equal
            // the original PDF.
            var item = new QueueItem { Hnr = 1, Setting = e.Section, Datei = "2024000123.pdf" };
            item.InitPhysDatei();
            Assert.Equal(pdf, File.ReadAllBytes(item.PhysDatei));

            // The document database named in SYSTEM must keep its files in a LONGBIN column.
            string strDocs = TestDb.Create();
            // FILE is recreated as VARCHAR(254), and the SYSTEM row points at this database, so
            // InitDatabases is expected to return false.
            TestDb.Exec(strDocs, "drop table TEXTE; create table TEXTE (NR INTEGER, KZ SMALLINT, DATEI VARCHAR(254), POOL VARCHAR(254), LASTWRITETIME DATETIME, FILE VARCHAR(254));");
            TestDb.Exec(e.Db, $"insert into SYSTEM (ART, TEXT1) values ('datenbanktexte', '{strDocs}');");
            Assert.False(EvvitraUtils.InitDatabases("9.9.9.9"));
        }

        [Fact]
        public void TheCaseIsReadFromThePdfAndPdfsBecomePdfA()
        {
            // ReadAZfromPDF searches the PDF text for a file number, and PDFAConversion converts
            // imported PDFs.
            var e = new EvvitraSetup("ReadAZfromPDF=1\nPDFAConversion=1");
            string strCaseDir = Path.Combine(e.Dest, "AB");
            TestDb.Exec(e.Db, string.Format(EvvitraSetup.CaseFolder, strCaseDir) + "insert into AKTEN (NR, AZ, SB) values (2024000124, '124/24', 'AB');");
            // There is one file with one matching number, one with two numbers (123/24 and the
            // added 124/24), and one with none.
            e.SrcFile("eins.pdf", TestImages.TextPdf("Ihr Zeichen 123/24, Schreiben vom 1.2.2024"));
            e.SrcFile("zwei.pdf", TestImages.TextPdf("In den Sachen 123/24 und 124/24"));
            e.SrcFile("drei.pdf", TestImages.TextPdf("Ohne Zeichen"));

            e.RunUntil(() => e.Scalar("select count(*) from HISTORY") as int? == 3);

            // Only eins.pdf is assigned, so it is the only copy in AB; the ambiguous and the empty
            // one keep a null case.
            Assert.Equal(2024000123, e.Scalar("select NR from HISTORY where DATEI like '%AB%'"));
            Assert.Equal(2, e.Scalar("select count(*) from HISTORY where NR is null"));
            Assert.Contains("Akte 2024000123 mit dem Aktenzeichen 123/24 im Dokument gefunden", e.Log);
            Assert.Contains("Mehrere Aktenzeichen im Dokument gefunden (123/24, 124/24)", e.Log);
            Assert.Contains("keiner Akte zugeordnet: Kein Aktenzeichen im Text gefunden", e.Log);
            // The first copy in the case folder is expected to report PDF/A-1b.
            using (var doc = new PdfLoadedDocument(Path.Combine(strCaseDir, "Scan00000001.pdf")))
                Assert.Equal(PDF.ePDFALevel.PDFA1b, doc.IsPDFA());
        }

        [Fact]
        public void TheOcrQueueCountsFailedTriesAndGivesUpAfterThree()
        {
            var e = new EvvitraSetup("OcrFileTypes=pdf");
            TestDb.Exec(e.Db, string.Format(EvvitraSetup.CaseFolder, e.Dest));
            // A scanned PDF without text is queued for OCR, and its history entry gets the pending
            // text.
            e.SrcFile("2024000123.pdf", TestImages.ScannedPdf(TestImages.Page("Schreiben des Gerichts", Color.White)));
            e.RunUntil(() => e.Scalar("select count(*) from OCRQUEUE") as int? == 1);
            Assert.Equal("Eingangspost (OCR ausstehend)", e.Scalar("select HART from HISTORY"));
            object[] queued = e.Row("select HNR, SEITEN, SETTING, LOGSCOPE from OCRQUEUE");
            Assert.Equal(new object[] { 1, 1, e.Section }, queued.Take(3));
            // The first three columns are HNR 1, one page and the section; LOGSCOPE only has to
            // start with "{".
            Assert.StartsWith("{", (string)queued[3]);

            // Rows whose entry or file is gone are removed.
            File.WriteAllText(Path.Combine(e.Dest, "weg.pdf"), "");
            // Queue row 99 has no history entry, and row 98 points to a missing file. The first
            // pass is expected to remove both, which is why one row remains after the loop.
            TestDb.Exec(e.Db, $"insert into OCRQUEUE (HNR, ERSTELLT, SEITEN, SETTING) values (99, '2024-01-01 00:00:00.000', 1, '{e.Section}');" +
                $"insert into HISTORY (HNR, DATEI) values (98, '{Path.Combine(e.Dest, "fehlt.pdf")}');" +
                $"insert into OCRQUEUE (HNR, ERSTELLT, SEITEN, SETTING) values (98, '2024-01-01 00:00:00.000', 1, '{e.Section}');");

            // The GallaLor.exe from the test output folder fails with a licence error, which makes
            // each pass a failed try.
            string strPath = OnPath(Path.Combine(Path.GetDirectoryName(typeof(EvvitraJobsTests).Assembly.Location), "GallaLor.exe"));
            try
            {
                // Each pass raises VERSUCHE by one and stores the error in NOTIZ; after three
                // tries the row is still queued.
                for (int nTry = 1; nTry <= 3; nTry++)
                {
                    QueuePass(OcrWorkingQueue.Instance);
                    object[] row = e.Row("select VERSUCHE, NOTIZ from OCRQUEUE");
                    Assert.Equal(nTry, row[0]);
                    Assert.Contains("Ungültige PDF-Tools Lizenz", (string)row[1]);
                }
                Assert.Equal(1, e.Scalar("select count(*) from OCRQUEUE"));

                // The fourth pass gives up: the row is removed, and the entry is marked as having
                // too many tries, with the last error in HTEXT.
                QueuePass(OcrWorkingQueue.Instance);
            }
            finally
            {
                // PATH is restored even when an assertion inside fails.
                Environment.SetEnvironmentVariable("PATH", strPath);
            }
            Assert.Equal(0, e.Scalar("select count(*) from OCRQUEUE"));
            object[] entry = e.Row("select HART, HTEXT from HISTORY where HNR=1");
            Assert.Equal("Eingangspost (OCR: zu viele Versuche)", entry[0]);
            Assert.StartsWith("Letzter Fehler: Ausnahme: Ungültige PDF-Tools Lizenz", (string)entry[1]);
        }

        [Fact]
        public void DBCacheHoldsTheStaffWhoGetIncomingMail()
        {
            var e = new EvvitraSetup("");
            // Clearing first makes the wait below end only on a fresh load. If the section never
            // appears, the indexer below throws and fails the test.
            DBCache.Instance.EPDictionary.Clear();
            DBCache.Instance.Start();
            var sw = Stopwatch.StartNew();
            while (!DBCache.Instance.EPDictionary.ContainsKey(e.Section) && sw.ElapsedMilliseconds < 10000)
                Thread.Sleep(50);

            var staff = DBCache.Instance.EPDictionary[e.Section].OrderBy(d => d.Kuerzel).ToList();
            // The seeded staff AB, CD and EF are sorted first, so the check does not depend on the
            // list's order.
            Assert.Equal(new[] { "AB", "CD", "EF" }, staff.Select(d => d.Kuerzel));
            Assert.True(staff[0].Eingangspost);
            Assert.True(staff[1].EingangspostSb);
        }

        [Fact]
        public void StopEndsTheTimerAndShutDownTheOcrRun()
        {
            var e = new EvvitraSetup("OcrFileTypes=pdf");
            TestDb.Exec(e.Db, string.Format(EvvitraSetup.CaseFolder, e.Dest));
            // Starting and at once stopping must leave the timer dead: the file written afterwards
            // is still there 500 ms later.
            EvvitraService.Instance.Start();
            EvvitraService.Instance.Stop();
            string strSrc = e.SrcFile("2024000123.pdf", TestImages.ScannedPdf(TestImages.Page("Brief", Color.White)));
            Thread.Sleep(500);
            Assert.True(File.Exists(strSrc));

            // RunUntil starts the service again, only until the document is queued.
            e.RunUntil(() => e.Scalar("select count(*) from OCRQUEUE") as int? == 1);
            // A second service with a queued document, which the shut down pass leaves alone.
            string strOther = Path.Combine(e.Dest, "anderer.pdf");
            File.WriteAllBytes(strOther, TestImages.TextPdf("Anderer"));
            TestDb.Exec(e.Db, $"insert into HISTORY (HNR, DATEI, HART) values (50, '{strOther}', 'Eingangspost (OCR ausstehend)');" +
                "insert into OCRQUEUE (HNR, ERSTELLT, SEITEN, SETTING) values (50, '2024-01-01 00:00:00.000', 1, 'Zweiter');");
            // The section Zweiter is added so the queue row with SETTING Zweiter belongs to a
            // known service.
            EvvitraSetup.WriteIni(File.ReadAllText(EvvitraSetup.IniFile) + $"\n[Zweiter]\nSourceDir={e.Src}\nDestDir={e.Dest}\nDatabase={e.Db}\nFileTypes=pdf\n");
            // An OCR tool that does not end by itself: ShutDown ends it and the try is recorded.
            string strCwd = FakeGallaLor("exec sleep 60");
            try
            {
                // A queue of its own, since a shut down queue stays shut down.
                var queue = (OcrWorkingQueue)Activator.CreateInstance(typeof(OcrWorkingQueue), true);
                // The pass runs on a background task so ShutDown can be called while the fake tool
                // sleeps.
                var pass = Task.Run(() => QueuePass(queue));
                var field = typeof(OcrWorkingQueue).GetField("_processOcr", BindingFlags.NonPublic | BindingFlags.Instance);
                var sw = Stopwatch.StartNew();
                // Waiting until _processOcr is set means the OCR process has started. Without
                // that, ShutDown could come before there is a process to end.
                while (field.GetValue(queue) == null && sw.ElapsedMilliseconds < 10000)
                    Thread.Sleep(20);
                queue.ShutDown();
                // The pass must end within 10 seconds, well before the script's 60-second sleep.
                Assert.True(pass.Wait(10000));
            }
            finally
            {
                Environment.CurrentDirectory = strCwd;
            }
            Assert.Equal(1, e.Scalar("select VERSUCHE from OCRQUEUE where HNR=1"));
            Assert.Equal(DBNull.Value, e.Scalar("select VERSUCHE from OCRQUEUE where HNR=50"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("StoreDocumentsInDatabase=1")]
        public void TheCaseFoundAfterOcrEndsThePendingMark(string strKeys)
        {
            // The theory runs once with files on disk and once with documents stored in the
            // database.
            var e = new EvvitraSetup("OcrFileTypes=pdf\nReadAZfromPDF=1\n" + strKeys);
            // The case's folder is the folder of unassigned scans.
            TestDb.Exec(e.Db, string.Format(EvvitraSetup.CaseFolder, e.Dest));
            e.SrcFile("brief.pdf", TestImages.ScannedPdf(TestImages.Page("Brief", Color.White)));
            e.RunUntil(() => e.Scalar("select count(*) from OCRQUEUE") as int? == 1);

            // An OCR tool whose result names the case.
            string strText = Path.Combine(e.LogDir, "text.pdf");
            File.WriteAllBytes(strText, TestImages.TextPdf("Ihr Zeichen 123/24, Schreiben vom 1.2.2024"));
            // The fake tool copies the text PDF to its second argument and prints that path, so
            // the pass reads the file number from the OCR result.
            string strCwd = FakeGallaLor($"cp \"{strText}\" \"$2\"\necho \"$2\"");
            try
            {
                QueuePass(OcrWorkingQueue.Instance);
            }
            finally
            {
                Environment.CurrentDirectory = strCwd;
            }
            // Finding the case removes the queue row and turns the pending entry text back into
            // plain Eingangspost.
            Assert.Equal(0, e.Scalar("select count(*) from OCRQUEUE"));
            Assert.Equal("Eingangspost", e.Scalar("select HART from HISTORY"));
        }
    }
}
