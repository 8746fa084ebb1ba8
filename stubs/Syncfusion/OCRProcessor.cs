// Stand-in for Syncfusion.OCRProcessor: hands each page's scanned image on to Debian's tesseract,
// which returns the page as a searchable PDF, and puts those pages together again.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;
using UglyToad.PdfPig.Writer;

namespace Syncfusion.OCRProcessor
{
    public enum TesseractVersion { Version3_05, Version4_0 }
    public enum OCREngineMode { Default, LSTMOnly, TesseractOnly }
    public enum Performance { Rapid, Fast, Slow }
    public enum PageSegmentMode { Auto, AutoOsd, SparseText, SparseTextOsd }

    public class OCRSettings
    {
        /// <summary>
        /// TesseractVersion and EnableNativeCall are never read in this stub, which runs whichever
        /// tesseract the constructor found; in Syncfusion they choose the engine version and how it
        /// is called.
        /// </summary>
        public TesseractVersion TesseractVersion { get; set; } = TesseractVersion.Version4_0;
        public OCREngineMode OCREngineMode { get; set; }
        /// <summary>Kept for the callers; tesseract has no speed setting of its own.</summary>
        public Performance Performance { get; set; } = Performance.Fast;
        public bool AutoDetectRotation { get; set; }
        public string Language { get; set; } = "eng";
        public bool EnableNativeCall { get; set; }
        public string TempFolder { get; set; }
        public PageSegmentMode PageSegment { get; set; } = PageSegmentMode.Auto;
    }

    /// <summary>What was recognised, page by page.</summary>
    public class OCRLayoutResult
    {
        public List<OCRLayoutPage> Pages { get; } = new List<OCRLayoutPage>();
    }

    public class OCRLayoutPage
    {
        public int PageNumber { get; internal set; }
        public string Text { get; internal set; }
    }

    public class OCRProcessor : IDisposable
    {
        private readonly string _strTesseract;

        public OCRSettings Settings { get; } = new OCRSettings();

        /// <summary>A tesseract in the given folder is used, else the one on PATH.</summary>
        public OCRProcessor(string strTesseractDir)
        {
            string strLocal = strTesseractDir == null ? null : Path.Combine(strTesseractDir, "tesseract");
            _strTesseract = strLocal != null && File.Exists(strLocal) ? strLocal : "tesseract";
        }

        /// <summary>
        /// Recognises the text of every page that holds an image, with the trained data of
        /// strDataPath, and leaves the document searchable. Returns all recognised text.
        /// </summary>
        public string PerformOCR(PdfLoadedDocument doc, string strDataPath, bool bLargeDocument, out OCRLayoutResult layoutResult)
        {
            layoutResult = new OCRLayoutResult();
            string strTemp = Path.Combine(Settings.TempFolder ?? Path.GetTempPath(), "ocr" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strTemp);
            try
            {
                var pageDocs = new List<UglyToad.PdfPig.PdfDocument>();
                using (var builder = new PdfDocumentBuilder())
                {
                    for (int i = 0; i < doc.Pages.Count; i++)
                    {
                        string strBase = Path.Combine(strTemp, "page" + i);
                        PdfLoadedPage page = doc.Pages[i];
                        if (!WritePageImage(page, strBase + ".png", out int nDpi))
                        {
                            builder.AddPage(doc.Document, i + 1);
                            layoutResult.Pages.Add(new OCRLayoutPage { PageNumber = i + 1, Text = page.ExtractText() });
                            continue;
                        }
                        RunTesseract(strBase, strDataPath, nDpi);
                        var pageDoc = UglyToad.PdfPig.PdfDocument.Open(File.ReadAllBytes(strBase + ".pdf"));
                        pageDocs.Add(pageDoc);
                        builder.AddPage(pageDoc, 1);
                        layoutResult.Pages.Add(new OCRLayoutPage { PageNumber = i + 1, Text = File.ReadAllText(strBase + ".txt") });
                    }
                    byte[] data = builder.Build();
                    pageDocs.ForEach(d => d.Dispose());
                    var info = doc.DocumentInformation;
                    doc.Open(data);
                    doc.DocumentInformation.Producer = info.Producer;
                    foreach (var kv in info.CustomMetadata)
                        doc.DocumentInformation.CustomMetadata[kv.Key] = kv.Value;
                }
                return string.Join(Environment.NewLine, layoutResult.Pages.Select(p => p.Text));
            }
            finally
            {
                Directory.Delete(strTemp, true);
            }
        }

        /// <summary>The largest image of the page as PNG, and its resolution on the page.</summary>
        private static bool WritePageImage(PdfLoadedPage page, string strFile, out int nDpi)
        {
            nDpi = 0;
            Image[] images = page.ExtractImages();
            try
            {
                Image img = images.OrderByDescending(i => i.Width * i.Height).FirstOrDefault();
                if (img == null)
                    return false;
                nDpi = Math.Max(70, (int)Math.Round(img.Width * 72.0 / page.Size.Width));
                img.Save(strFile, ImageFormat.Png);
                return true;
            }
            finally
            {
                foreach (var img in images)
                    img.Dispose();
            }
        }

        private void RunTesseract(string strBase, string strDataPath, int nDpi)
        {
            int nPsm = Settings.PageSegment == PageSegmentMode.SparseTextOsd ? 12 : Settings.PageSegment == PageSegmentMode.SparseText ? 11
                : Settings.PageSegment == PageSegmentMode.AutoOsd || Settings.AutoDetectRotation ? 1 : 3;
            var args = new List<string> { Quote(strBase + ".png"), Quote(strBase), "-l", Settings.Language, "--psm", nPsm.ToString(CultureInfo.InvariantCulture),
                "--dpi", nDpi.ToString(CultureInfo.InvariantCulture) };
            // Only LSTMOnly reaches tesseract (as --oem 1). Default and TesseractOnly both leave
            // tesseract's own engine choice, so TesseractOnly does not select the legacy engine
            // here as it does in Syncfusion.
            if (Settings.OCREngineMode == OCREngineMode.LSTMOnly)
                args.AddRange(new[] { "--oem", "1" });
            if (!string.IsNullOrEmpty(strDataPath))
                args.InsertRange(2, new[] { "--tessdata-dir", Quote(strDataPath) });
            args.AddRange(new[] { "pdf", "txt" });

            var psi = new ProcessStartInfo(_strTesseract, string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            using (var p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                string strError = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0 || !File.Exists(strBase + ".pdf"))
                    throw new PdfException("tesseract failed: " + strError, null);
            }
        }

        private static string Quote(string s) => "\"" + s + "\"";

        /// <summary>
        /// This stub has nothing to release, because each tesseract run is a separate process that
        /// has ended before RunTesseract returns.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
