/*
 * Exercises GallaLor's option parsing, its check for whether OCR is needed, OCR with optional
 * splitting, OCR temp-file cleanup and PDF/A conversion, using PDFs and TIFFs that TestImages
 * builds in memory. Parse swaps Console.Error and RunOcr swaps Console.Out for a StringWriter, and
 * each restores the real writer in finally. This hides parser output and lets the file names that
 * DoOcr prints be read back. OCR reads its settings from the static Ocr.Opts, so every RunOcr call
 * rewrites that shared state before it calls DoOcr. Each output file goes into a fresh temp
 * directory.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using BurnSystems.CommandLine;
using BurnSystems.CommandLine.ByAttributes;
using Evvitra.Common;
using GallaLor;
using Syncfusion.Pdf.Parsing;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Velvitra.Tests
{
    /// <summary>
    /// GallaLor's jobs behind its licence check: its options, the OCR check, OCR, split and
    /// PDF/A, called as Program.Main calls them.
    /// </summary>
    public class GallaLorTests
    {
        /// <summary>
        /// The OCR language data is looked up in an "ocrdata" folder beside the assembly that holds
        /// Ocr, so that folder must be present in the build output.
        /// </summary>
        private static readonly string OcrData = Path.Combine(Path.GetDirectoryName(typeof(Ocr).Assembly.Location), "ocrdata");

        /// <summary>
        /// Runs the same parse as the program, with CheckOCRFilter in the filter chain. Returns
        /// null when ParseOrShowUsage reports failure, otherwise the filled options object.
        /// </summary>
        private static ProgOptions Parse(params string[] args)
        {
            var parser = new ByAttributeParser<ProgOptions>();
            var errors = new StringWriter();
            TextWriter stderr = Console.Error;
            // Error and usage text goes to stderr here. It is captured so the test output stays
            // quiet, and finally restores the real writer even if parsing throws.
            Console.SetError(errors);
            try
            {
                if (!parser.PrepareParser(args, new ICommandLineFilter[] { new CheckOCRFilter() }).ParseOrShowUsage())
                    return null;
            }
            finally
            {
                Console.SetError(stderr);
            }
            return parser.FillObject();
        }

        /// <summary>
        /// Every call creates a new GUID-named directory, so files from different tests or runs
        /// never collide. Nothing here deletes the directory.
        /// </summary>
        private static string Temp(string strName)
        {
            string strDir = Path.Combine(Path.GetTempPath(), "gallalor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strDir);
            return Path.Combine(strDir, strName);
        }

        private static string RunOcr(PdfLoadedDocument doc, string strOut, int nSplitWhite = 0)
        {
            // These values match the defaults the options test expects (deu, 99.5, 95).
            // nSplitWhite feeds SplitOnEmptyWhitePages, and 0 means no splitting.
            Ocr.Opts = new Options { DataDir = OcrData, Language = "deu", MinPercentWhite = 99.5, MinPercentBlack = 95, SplitOnEmptyWhitePages = nSplitWhite };
            var output = new StringWriter();
            TextWriter stdout = Console.Out;
            // DoOcr prints the path of each file it writes. The captured text, one path per line,
            // becomes the return value.
            Console.SetOut(output);
            try
            {
                Ocr.DoOcr(doc, 0, strOut);
            }
            finally
            {
                Console.SetOut(stdout);
            }
            return output.ToString();
        }

        [Fact]
        public void TheLicenceChecksRefuse()
        {
            // Every other test here relies on both licence flags reading false.
            Assert.False(PDFToolsLicence.LicenseValid);
            Assert.False(SyncFusionLicense.LicenseValid);
        }

        [Fact]
        public void OptionsAreParsedWithDefaultsAndErrors()
        {
            ProgOptions o = Parse("in.pdf", "out.pdf");
            // Only the two positional files are given, so the rest are defaults: language deu,
            // white 99.5, black 95, split 0.
            Assert.Equal(("in.pdf", "out.pdf", "deu", 99.5, 95.0, 0), (o.InputFile, o.OutputFile, o.Language, o.MinPercentWhite, o.MinPercentBlack, o.SplitOnEmptyWhitePages));

            // Short and long options can be mixed, and they come before the positional files.
            o = Parse("-s", "2", "--minpercentwhite", "98", "-x", "--pdfa", "-d", "/data", "in.tif", "out.pdf");
            Assert.Equal((2, 98.0, true, true, "/data"), (o.SplitOnEmptyWhitePages, o.MinPercentWhite, o.IgnoreImageCount, o.ConvertToPDFA, o.DataDir));

            // With -c a single input file is enough. Without -c a single file fails, -c alone
            // fails for lack of an input, and an unknown option fails.
            Assert.True(Parse("in.pdf", "-c").CheckOcrNeccessary);
            Assert.Null(Parse("in.pdf"));
            Assert.Null(Parse("-c"));
            Assert.Null(Parse("--nosuchoption", "in.pdf", "out.pdf"));

            // Here stdout is swapped, because -? prints usage there. ParseOrShowUsage then returns
            // true, yet FillObject still gives null. A caller must therefore check the object, not
            // only the bool.
            var parser = new ByAttributeParser<ProgOptions>();
            var stdout = Console.Out;
            Console.SetOut(new StringWriter());
            try
            {
                Assert.True(parser.PrepareParser(new[] { "-?" }, new ICommandLineFilter[] { new CheckOCRFilter() }).ParseOrShowUsage());
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Null(parser.FillObject());
        }

        [Fact]
        public void CheckOcrLooksAtTextImagesAndFileType()
        {
            // textPdf has a real text layer. twoImages is a single page that carries two PNGs.
            byte[] textPdf = TestImages.TextPdf("Schriftsatz 123/24");
            byte[] twoImages;
            using (var builder = new PdfDocumentBuilder())
            {
                var page = builder.AddPage(595, 842);
                byte[] png = TestImages.Png(TestImages.Page(null, Color.White));
                page.AddPng(png, new PdfRectangle(0, 0, 595, 400));
                page.AddPng(png, new PdfRectangle(0, 420, 595, 820));
                twoImages = builder.Build();
            }

            using (var doc = new MemoryStream(textPdf).Load())
                Assert.False(Ocr.CheckOcr(doc, true, true));
            using (var doc = new MemoryStream(twoImages).Load())
            {
                Assert.Equal(new[] { 2 }, doc.PageImagesCount());
                // The same two-image page gives false when the second argument is true and true
                // when it is false. That argument therefore decides whether the image count per
                // page is taken into account.
                Assert.False(Ocr.CheckOcr(doc, true, true));
                Assert.True(Ocr.CheckOcr(doc, false, true));
            }
            // A scanned page (one image, no text) needs OCR. So does a TIFF, which is checked with
            // the third argument false.
            using (var doc = new MemoryStream(TestImages.ScannedPdf(TestImages.Page("Brief", Color.White))).Load())
                Assert.True(Ocr.CheckOcr(doc, true, true));
            using (var doc = new MemoryStream(TestImages.Tiff(TestImages.Page("Brief", Color.White))).Load())
                Assert.True(Ocr.CheckOcr(doc, true, false));
        }

        [Fact]
        public void OcrMakesAScanSearchable()
        {
            string strOut = Temp("ergebnis.pdf");
            using (var doc = new MemoryStream(TestImages.ScannedPdf(TestImages.Page("Rechnung zum Aktenzeichen 123/24", Color.White))).Load())
            {
                // The scan has no text layer before OCR, so any text found afterwards comes from
                // OCR.
                Assert.False(doc.HasText());
                // Without splitting, DoOcr prints just the one output path.
                Assert.Equal(strOut, RunOcr(doc, strOut).Trim());
            }

            using (var result = new PdfLoadedDocument(strOut))
            {
                Assert.Contains("Aktenzeichen 123/24", result.GetText());
                // The result carries gallaLor version stamps in Producer and in a custom
                // "gallaLor" metadata entry. PDF/A is off unless requested.
                Assert.StartsWith("gallaLor Version ", result.DocumentInformation.Producer);
                Assert.StartsWith("Version ", result.DocumentInformation.CustomMetadata["gallaLor"]);
                Assert.Equal(PDF.ePDFALevel.None, result.IsPDFA());
            }
        }

        [Fact]
        public void OnlyTheOcrTempFilesAreDeleted()
        {
            // The start time is set one second back, so a file created right now falls inside the
            // deletion window.
            DateTime dtStart = DateTime.Now.AddSeconds(-1);
            string strOther = Path.GetTempFileName();
            // strOther is an ordinary temp file. Only strOcr, a tmp*.tmp file in OcrTempPath, is
            // expected to be removed.
            string strOcr = Path.Combine(global::Evvitra.Common.Utils.OcrTempPath, "tmp" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(strOcr, "");

            global::Evvitra.Common.Utils.DeleteOcrTempFiles(dtStart);

            Assert.True(File.Exists(strOther));
            Assert.False(File.Exists(strOcr));
            File.Delete(strOther);
        }

        [Fact]
        public void OcrSplitsAtEmptyWhitePages()
        {
            string strOut = Temp("stapel.pdf");
            // The four pages are: a letter, a blank white page, a second letter and its enclosure.
            byte[] pdf = TestImages.ScannedPdf(TestImages.Page("Erster Brief", Color.White), TestImages.Page(null, Color.White),
                TestImages.Page("Zweiter Brief", Color.White), TestImages.Page("Anlage zum zweiten Brief", Color.White));
            string[] files;
            using (var doc = new MemoryStream(pdf).Load())
                files = RunOcr(doc, strOut, 1).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            string strDir = Path.GetDirectoryName(strOut);
            Assert.Equal(new[] { Path.Combine(strDir, "stapel_seite001.pdf"), Path.Combine(strDir, "stapel_seite003.pdf") }, files);
            Assert.False(File.Exists(strOut));
            using (var first = new PdfLoadedDocument(files[0]))
                Assert.Contains("Erster Brief", first.GetText());
            using (var second = new PdfLoadedDocument(files[1]))
            {
                Assert.Equal(2, second.Pages.Count);
                Assert.Contains("Zweiter Brief", second.GetText());
            }
        }

        [Fact]
        public void ConversionGivesPdfA1b()
        {
            byte[] pdf = TestImages.ScannedPdf(TestImages.Page("Urteil", Color.White));
            // Before conversion, the scan does not report a valid PDF/A level.
            using (var doc = new MemoryStream(pdf).Load())
                Assert.False(PDF.ValidPdfaLevel(doc.IsPDFA()));

            var converted = new MemoryStream();
            // The stream overload writes into converted, and its log serves as the assertion
            // message if conversion fails.
            Assert.True(new MemoryStream(pdf).ConvertToPDFA(converted, true, out string strLog), strLog);
            using (var doc = new MemoryStream(converted.ToArray()).Load())
            {
                Assert.Equal(PDF.ePDFALevel.PDFA1b, doc.IsPDFA());
                Assert.True(PDF.ValidPdfaLevel(doc.IsPDFA()));
            }

            string strFile = Temp("datei.pdf");
            File.WriteAllBytes(strFile, pdf);
            // The file overload converts the file in place. Reading the same path afterwards gives
            // PDF/A-1b.
            Assert.True(strFile.ConvertToPDFA(true, out _));
            using (var doc = new PdfLoadedDocument(strFile))
                Assert.Equal(PDF.ePDFALevel.PDFA1b, doc.IsPDFA());

            // A file that is not a PDF makes the conversion return false with non-empty error
            // text.
            File.WriteAllText(strFile, "kein PDF");
            Assert.False(strFile.ConvertToPDFA(true, out string strErr));
            Assert.NotEmpty(strErr);
        }

        [Fact]
        public void ATwoFrameTiffLoadsAsTwoPages()
        {
            // The TIFF has two frames, a white page with text and a blank black one. Each frame
            // becomes its own page holding one image.
            byte[] tiff = TestImages.Tiff(TestImages.Page("Seite eins", Color.White), TestImages.Page(null, Color.Black));
            using (var doc = new MemoryStream(tiff).Load())
            {
                Assert.Equal(2, doc.Pages.Count);
                Assert.Equal(new[] { 1, 1 }, doc.PageImagesCount());
            }
        }
    }
}
