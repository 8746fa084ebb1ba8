/*
 * Runs OCR on a loaded PDF and writes the result as one file, or as several files when splitting
 * is requested, each optionally converted to PDF/A. CheckOcr decides beforehand whether OCR is
 * needed. DoOcr then sets up the OCR processor from the static Opts, stamps producer and custom
 * metadata on the document, and either saves it or hands it to splitting. Opts is shared state
 * that must be assigned before DoOcr runs, while the engine and assembly paths are fixed once in
 * the static constructor. Paths of written files go to standard output and messages to standard
 * error.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using Syncfusion.Pdf.Parsing;
using Syncfusion.OCRProcessor;
using Syncfusion.Pdf;
using System.IO;
using System.Reflection;
using Evvitra.Common;

namespace GallaLor
{
    /// <summary>
    /// Options für die OCR
    /// </summary>
    internal class Options
    {
        /// <summary>
        /// DoOcr resolves this relative to the executable's directory; an absolute path replaces
        /// that directory, because Path.Combine keeps the second path when it is rooted.
        /// </summary>
        public string DataDir { get; set; } = "ocrdata";
        /// <summary>
        /// In DoOcr, 0 selects Rapid, 1 selects Fast and every other value selects Slow.
        /// </summary>
        public byte Accuracy { get; set; } = 1;
        public int SplitOnEmptyWhitePages { get; set; }
        public double MinPercentWhite { get; set; }
        public int SplitOnEmptyBlackPages { get; set; }
        public double MinPercentBlack { get; set; }
        public bool DetectRotation { get; set; }
        public string Language { get; set; }
        public bool ConvertToPDFA { get; set; }
    }
    internal static class Ocr
    {
        private static readonly string _assemblyDir;
        private static readonly FileVersionInfo _assemblyVersionInfo;
        /// <summary>
        /// Tesseract engine folder next to the entry assembly, handed to the OCR processor
        /// constructor.
        /// </summary>
        private static readonly string _strOcrEngineDir;
        internal static Options Opts { get; set; }

        /// <summary>
        /// Takes the location and product version from the entry assembly, so the paths point at
        /// the executable's folder rather than the current directory.
        /// </summary>
        static Ocr()
        {
            Assembly asmOcr = Assembly.GetEntryAssembly();
            _assemblyVersionInfo = FileVersionInfo.GetVersionInfo(asmOcr.Location);
            _assemblyDir = Path.GetDirectoryName(asmOcr.Location);
            _strOcrEngineDir = Path.Combine(_assemblyDir, "tesseract");
        }
        /// <summary>
        /// Returns true when OCR is needed, and input not treated as PDF always counts as needing
        /// it. A PDF with text never needs OCR. Without text it needs OCR unless bCheckImageCount
        /// is set and some page holds other than exactly one image: image counts 1,1,0 or 1,2 give
        /// false, while 1,1,1 gives true.
        /// </summary>
        public static bool CheckOcr(PdfLoadedDocument pdfDoc, bool bCheckImageCount, bool bPdf)
        {
            if (!bPdf)
                return true;
            bool bOcrNeccessary = true;
            //Text
            if (pdfDoc.HasText())
                bOcrNeccessary = false;
            //Bilder
            if (bOcrNeccessary && bCheckImageCount)
            {
                var pageImagesCount = pdfDoc.PageImagesCount();
                // With no pages Any is false, so the result stays true.
                if (pageImagesCount.Any(count => count != 1))
                    bOcrNeccessary = false;
            }
            //Ergebnis
            return bOcrNeccessary;
        }
        /// <summary>
        /// Requires Opts to be set. pdfFileSize only sizes the memory buffer on the PDF/A path. The
        /// document is changed in place and saved here, so the caller must keep it open until this
        /// returns.
        /// </summary>
        public static void DoOcr(PdfLoadedDocument pdfDoc, int pdfFileSize, string strOutputFile)
        {
            var timeStart = DateTime.Now;
            int pageCount = pdfDoc.Pages.Count;
            string[] aOutFiles = null;
            OCRLayoutResult layoutResult = null;
            using (OCRProcessor processor = new OCRProcessor(_strOcrEngineDir))
            {
                //Einstellungen vornehmen
                OCRSettings settings = processor.Settings;
                settings.TesseractVersion = TesseractVersion.Version4_0;
                settings.OCREngineMode = OCREngineMode.LSTMOnly;
                // For example, Accuracy 2 and also 255 both fall to Slow.
                settings.Performance = Opts.Accuracy switch
                {
                    0 => Performance.Rapid,
                    1 => Performance.Fast,
                    _ => Performance.Slow,
                };
                settings.AutoDetectRotation = Opts.DetectRotation;
                settings.Language = Opts.Language;
                settings.EnableNativeCall = true;
                settings.TempFolder = Utils.OcrTempPath;
                settings.PageSegment = Syncfusion.OCRProcessor.PageSegmentMode.SparseTextOsd;

                //OCR durchführen
                try
                {
                    string strDataDir = Path.Combine(_assemblyDir, Opts.DataDir);
                    // The third argument is true only for documents of more than 20 pages.
                    // layoutResult is kept for the split step.
                    processor.PerformOCR(pdfDoc, strDataDir, pageCount > 20, out layoutResult);
                    // Metadata is set after OCR and before any save, so every written file carries
                    // it. The custom entry combines the product version with the local
                    // modification time.
                    pdfDoc.DocumentInformation.Producer = "gallaLor Version " + _assemblyVersionInfo.ProductVersion;
                    pdfDoc.DocumentInformation.ModificationDate = DateTime.UtcNow;
                    string strModifDate = pdfDoc.DocumentInformation.ModificationDate.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
                    pdfDoc.DocumentInformation.CustomMetadata.Add("gallaLor", "Version " + _assemblyVersionInfo.ProductVersion + " am " + strModifDate);
                    // Temporary OCR files are removed only on success, using the start time taken
                    // before processing. After an exception they remain.
                    Utils.DeleteOcrTempFiles(timeStart);
                }
                catch (PdfException exPDF)
                {
                    // Logs the innermost exception, then rethrows with the original stack so that
                    // Main reports it and returns its error code.
                    var exInner = exPDF.GetBaseException();
                    if (exInner != null)
                        Console.Error.WriteLine(exInner.ToString());
                    else
                        Console.Error.WriteLine("Keine base exception");
                    throw;
                }
            }
            // Only SplitPDF fills this. When it is set, it is printed in place of the list of
            // written files.
            string strErrMsg = null;
            //evtl. PDF aufsplitten und PDF-A speichern
            if (Opts.SplitOnEmptyWhitePages > 0 || Opts.SplitOnEmptyBlackPages > 0)
                aOutFiles = pdfDoc.SplitPDF(strOutputFile, Opts.SplitOnEmptyWhitePages, Opts.SplitOnEmptyBlackPages, out _, out strErrMsg, Opts.MinPercentWhite, Opts.MinPercentBlack, layoutResult);
            //evtl. aufsplittete Datei(en) speichern
            if (aOutFiles != null && aOutFiles.Length > 0)
            {
                //PDF-A evtl. auf einzelne Dateien anwenden
                if (Opts.ConvertToPDFA)
                {
                    // Each split file is converted on its own. A failed conversion is logged and
                    // the remaining files still get converted, leaving that file as the split
                    // wrote it.
                    foreach (var strFile in aOutFiles)
                    {
                        if (!strFile.ConvertToPDFA(true, out string strErrMsgConvert))
                            Console.Error.WriteLine(strErrMsgConvert);
                    }
                }
            }
            else
            {
                // Also reached when splitting yields no files, so the whole document is saved to
                // strOutputFile instead. Any existing file there is deleted first.
                if (File.Exists(strOutputFile))
                    File.Delete(strOutputFile);
                
                //PDF-A evtl. sofort anwenden (speichert DocInfo-Dictionary bzw. Metadaten)
                if (Opts.ConvertToPDFA)
                {
                    // Capacity is the input size plus 32 KB, so the buffer rarely has to grow
                    // while the saved document is written.
                    using (MemoryStream strmIn = new MemoryStream(pdfFileSize + 32768))
                    {
                        pdfDoc.Save(strmIn);
                        // Rewound so the conversion reads the saved PDF from its start.
                        strmIn.Seek(0, System.IO.SeekOrigin.Begin);
                        using (FileStream strmOut = new FileStream(strOutputFile, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                        {
                            if (!strmIn.ConvertToPDFA(strmOut, true, out string strErrMsgConvert))
                            {
                                Console.Error.WriteLine(strErrMsgConvert);
                                // On a failed conversion the partial output is truncated and the
                                // unconverted document is written instead, so the file holds the
                                // OCR result without PDF/A conversion.
                                strmOut.SetLength(0);
                                pdfDoc.Save(strmOut);
                            }
                        }
                    }
                }
                else
                    //Datei speichern
                    pdfDoc.Save(strOutputFile);

                //Dateiname
                aOutFiles = new string[] { strOutputFile };
            }

            //Rückgabewert
            if (!string.IsNullOrEmpty(strErrMsg))
                Console.Error.WriteLine(strErrMsg);
            else
            {
                // Only reached without a split error message. One path per line, for the caller to
                // read.
                foreach (var strFile in aOutFiles)
                    Console.WriteLine(strFile);
            }
        }
        /// <summary>
        /// Compares case-insensitively using the current culture: "scan.PDF" matches, while
        /// "scan.pdf.tmp" does not.
        /// </summary>
        internal static bool IsPdf(string strSource)
            => string.Equals(Path.GetExtension(strSource), ".pdf", StringComparison.CurrentCultureIgnoreCase);
    }//Class Ocr
}
