/*
 * Runs Evvitra's scan import end to end. Each test writes an ini section and source files through
 * EvvitraSetup and lets the service's timer run until a file or database condition holds. It then
 * checks the copied files and the HISTORY, VORGELEGT, POSTEINGANG and OCRQUEUE rows. The shared
 * Evvitra collection keeps these tests from running alongside the other tests that rewrite the
 * same Evvitra.ini.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using EvvitraService = Velvitra.Evvitra.Evvitra;

namespace Velvitra.Tests
{
    /// <summary>
    /// Scans imported by Evvitra's timer, as the service runs it behind its licence check.
    /// </summary>
    [Collection("Evvitra")]
    public class EvvitraImportTests
    {
        [Fact]
        public void AScanNamedByCaseNumberIsFiledToTheCase()
        {
            // AssignTo names the staff member the scan is presented to, and EntryText becomes the
            // history text.
            var e = new EvvitraSetup("AssignTo=AB\nEntryText=Posteingang Scan");
            string strCaseDir = Path.Combine(e.Dest, "AB");
            // CaseFolder sends the cases of clerk AB to strCaseDir, so a file named after case
            // number 2024000123 is expected there.
            TestDb.Exec(e.Db, string.Format(EvvitraSetup.CaseFolder, strCaseDir));
            string strSrc = e.SrcFile("2024000123.pdf", TestImages.TextPdf("Schreiben"));

            // The wait needs both the vanished source and the VORGELEGT row, so no assertion runs
            // between the file move and the database writes.
            e.RunUntil(() => !File.Exists(strSrc) && e.Scalar("select count(*) from VORGELEGT") as int? == 1);

            // Copies are renamed to Scan plus an eight-digit running number; this first import
            // gets 00000001.
            string strCopy = Path.Combine(strCaseDir, "Scan00000001.pdf");
            Assert.True(File.Exists(strCopy));
            Assert.Equal(new object[] { "Posteingang Scan", strCopy, 2024000123, "aS" }, e.Row("select HART, DATEI, NR, BENUTZER from HISTORY"));
            Assert.Equal(new object[] { "aS", "AB" }, e.Row("select VON, AN from VORGELEGT"));
            Assert.Equal("evvitra", e.Scalar("select VERSENDUNGSART from POSTEINGANG"));
            // The EvviTra row in SYSTEM is expected to read "1" after this first scan, matching
            // the number in the copy's name.
            Assert.Equal("1", e.Scalar("select TEXT1 from SYSTEM where ART='EvviTra'"));
        }

        [Fact]
        public void ParticipantCodesUnknownCasesAndKeptNames()
        {
            // The first file name is case number 2024000123 followed by the participant code 017.
            // KeepFilenames keeps that name on the copy, and NoInbox holds back inbox entries for
            // assigned files.
            var e = new EvvitraSetup("KeepFilenames=1\nNoInbox=1\nJahresOrdner=1\nFileTypesWithInfo=pdf\nCutNumbersFromInfo=1");
            string strFolders = Path.Combine(e.Dest, "Akten");
            TestDb.Exec(e.Db, $"insert into STANDORTE (BEZEICHNUNG, AKTE, AKTENORDNER) values ('Kanzlei', 1, '{strFolders}');\n" +
                "insert into BETINS (KZ, TEXT) values ('017', 'Gegner');");
            e.SrcFile("2024000123017.pdf", TestImages.TextPdf("Schriftsatz"));
            e.SrcFile("2024000999.pdf", TestImages.TextPdf("Unbekannt"));

            e.RunUntil(() => Directory.GetFiles(e.Src).Length == 0 && e.Scalar("select count(*) from VORGELEGT") as int? == 2);

            // The kept name lands under the location's folder, then the year 2024, then the case
            // number, because JahresOrdner is set and the location row has AKTE 1.
            string strCaseCopy = Path.Combine(strFolders, "2024", "2024000123", "2024000123017.pdf");
            // The trailing 017 is split off the case number and kept in HTEXT, and its BETINS text
            // "Gegner" is appended to the document text in HART.
            Assert.Equal(new object[] { "Schriftsatz von Gegner", "017", 2024000123 },
                e.Row($"select HART, HTEXT, NR from HISTORY where DATEI='{strCaseCopy}'"));
            // The unknown case 2024000999 leaves its copy in the root of Dest with a null case
            // number.
            Assert.Equal(DBNull.Value, e.Scalar($"select NR from HISTORY where DATEI='{Path.Combine(e.Dest, "2024000999.pdf")}'"));
            // Without Inbox only the entry of no case goes to the inbox.
            Assert.Equal(1, e.Scalar("select count(*) from POSTEINGANG"));
        }

        [Fact]
        public void AFileHeldOpenWaitsAndATiffIsImported()
        {
            var e = new EvvitraSetup("");
            string strHeld = e.SrcFile("2024000123.pdf", TestImages.TextPdf("offen"));
            string strTiff = e.SrcFile("2024000999.tif", TestImages.Tiff(TestImages.Page("Seite", Color.White)));
            // FileShare.None keeps Evvitra from deleting the held PDF, so it logs the failed
            // delete while the TIFF beside it still goes through.
            using (new FileStream(strHeld, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                e.RunUntil(() => !File.Exists(strTiff) && e.Log.Contains("nicht gelöscht werden kann"));
                Assert.True(File.Exists(strHeld));
            }

            Assert.True(File.Exists(Path.Combine(e.Dest, "Scan00000001.tif")));
            // No case folder is configured and 2024000999 is no case, so the TIFF gets the plain
            // entry text and no case number.
            Assert.Equal(new object[] { "Eingangspost", DBNull.Value }, e.Row("select HART, NR from HISTORY"));
        }

        [Fact]
        public void AnXstFileGivesTheCaseOfItsScan()
        {
            // With UseXST, a scan takes its case from the MetaDataValue of the .xst file of the
            // same base name, here the file number 123/24.
            var e = new EvvitraSetup("UseXST=1\nOcrFileTypes=tif");
            string strCaseDir = Path.Combine(e.Dest, "AB");
            TestDb.Exec(e.Db, string.Format(EvvitraSetup.CaseFolder, strCaseDir));
            e.SrcFile("scan1.xst", System.Text.Encoding.ASCII.GetBytes("<Scan>\r\n<Field MetaDataValue=\"123/24\" />\r\n</Scan>\r\n"));
            string strScan = e.SrcFile("scan1.tif", TestImages.Tiff(TestImages.Page("Brief", Color.White), TestImages.Page("Anlage", Color.White)));
            // scan2.xst has no Field element, so its scan hits the format error, and both scan2
            // files stay in the source folder.
            string strBadXst = e.SrcFile("scan2.xst", System.Text.Encoding.ASCII.GetBytes("<Scan />\r\n"));
            string strBadScan = e.SrcFile("scan2.pdf", TestImages.TextPdf("Brief 2"));

            e.RunUntil(() => !File.Exists(strScan) && e.Log.Contains("Formatfehler"));

            // OcrFileTypes=tif queues the TIFF for OCR, so its entry carries the OCR-pending text.
            Assert.Equal(new object[] { 2024000123, "Eingangspost (OCR ausstehend)" }, e.Row("select NR, HART from HISTORY"));
            Assert.True(File.Exists(Path.Combine(strCaseDir, "Scan00000001.tif")));
            // Without WPF's decoder (Mono) the TIFF counts as one page, and is still queued.
            Assert.Equal(new object[] { 1, e.Section }, e.Row("select SEITEN, SETTING from OCRQUEUE"));
            Assert.True(File.Exists(strBadXst) && File.Exists(strBadScan));
        }

        [Theory]
        [InlineData("")]
        [InlineData("UseXST=1")]
        public void AMissingSourceFolderStopsTheService(string strKeys)
        {
            // An empty global text drops DontExitOnSourceDirError, so the default of ending on a
            // source folder error holds.
            var e = new EvvitraSetup(strKeys, "");
            Directory.Delete(e.Src);
            // The private static stop event is read through reflection. The test passes once the
            // ServiceScan built here sets that event after finding no source folder; otherwise
            // RunUntil times out. The theory runs this with and without UseXST.
            var stop = (ManualResetEvent)typeof(Velvitra.Evvitra.ServiceScan)
                .GetField("_eventStop", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            using (new Velvitra.Evvitra.ServiceScan())
                e.RunUntil(() => stop.WaitOne(0));
        }
    }
}
