// Stand-in for Syncfusion.Pdf: a loaded PDF, read through PdfPig and written again through
// PdfPig's document builder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Writer;

namespace Syncfusion.Pdf
{
    public class PdfException : Exception
    {
        public PdfException(string strMessage, Exception exInner) : base(strMessage, exInner)
        {
        }
    }

    public enum PdfConformanceLevel
    {
        None,
        Pdf_A1B,
        Pdf_A1A,
        Pdf_A2B,
        Pdf_A2A,
        Pdf_A2U,
        Pdf_A3B,
        Pdf_A3A,
        Pdf_A3U,
    }

    /// <summary>Custom entries of the document information; Add replaces an entry of that name.</summary>
    public class CustomMetadata : Dictionary<string, string>
    {
        public new void Add(string strKey, string strValue) => this[strKey] = strValue;
    }

    public class PdfDocumentInformation
    {
        public string Producer { get; set; }
        public DateTime ModificationDate { get; set; }
        public CustomMetadata CustomMetadata { get; } = new CustomMetadata();
    }
}

namespace Syncfusion.Pdf.Parsing
{
    public class PdfLoadedDocument : IDisposable
    {
        private static readonly HashSet<string> _standardInfo = new HashSet<string>
            { "Title", "Author", "Subject", "Keywords", "Creator", "Producer", "CreationDate", "ModDate", "Trapped" };

        private byte[] _data;
        private string _strOriginalInfo;

        internal UglyToad.PdfPig.PdfDocument Document { get; private set; }

        public PdfLoadedPageCollection Pages { get; private set; }
        public PdfDocumentInformation DocumentInformation { get; private set; }
        public PdfConformanceLevel Conformance { get; private set; }

        /// <summary>Reads the whole stream; anything that is not a PDF throws PdfException.</summary>
        public PdfLoadedDocument(Stream stream)
        {
            var ms = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(ms);
            Open(ms.ToArray());
        }

        public PdfLoadedDocument(string strFile) : this(new MemoryStream(File.ReadAllBytes(strFile)))
        {
        }

        internal void Open(byte[] data)
        {
            UglyToad.PdfPig.PdfDocument doc;
            try
            {
                doc = UglyToad.PdfPig.PdfDocument.Open(data);
                _ = doc.NumberOfPages;
            }
            catch (Exception ex)
            {
                throw new PdfException("The document is not a readable PDF: " + ex.Message, ex);
            }
            Document?.Dispose();
            Document = doc;
            _data = data;
            Pages = new PdfLoadedPageCollection(this);
            Conformance = ReadConformance(doc);
            var info = new PdfDocumentInformation
            {
                Producer = doc.Information.Producer,
                ModificationDate = doc.Information.GetModifiedDateTimeOffset()?.UtcDateTime ?? DateTime.MinValue,
            };
            foreach (var entry in doc.Information.DocumentInformationDictionary.Data)
            {
                if (!_standardInfo.Contains(entry.Key) && entry.Value is UglyToad.PdfPig.Tokens.StringToken str)
                    info.CustomMetadata[entry.Key] = str.Data;
            }
            DocumentInformation = info;
            _strOriginalInfo = InfoKey(info);
        }

        private static string InfoKey(PdfDocumentInformation info) =>
            info.Producer + "|" + info.ModificationDate.Ticks + "|" + string.Join("|", info.CustomMetadata.Select(kv => kv.Key + "=" + kv.Value));

        /// <summary>pdfaid:part and pdfaid:conformance of the XMP metadata.</summary>
        private static PdfConformanceLevel ReadConformance(UglyToad.PdfPig.PdfDocument doc)
        {
            if (!doc.TryGetXmpMetadata(out var xmp))
                return PdfConformanceLevel.None;
            XNamespace ns = "http://www.aiim.org/pdfa/ns/id/";
            XDocument x = xmp.GetXDocument();
            string strPart = x.Descendants(ns + "part").FirstOrDefault()?.Value
                ?? x.Descendants().Attributes(ns + "part").FirstOrDefault()?.Value;
            string strConf = x.Descendants(ns + "conformance").FirstOrDefault()?.Value
                ?? x.Descendants().Attributes(ns + "conformance").FirstOrDefault()?.Value;
            return Enum.TryParse("Pdf_A" + strPart + strConf?.ToUpperInvariant(), out PdfConformanceLevel level) ? level : PdfConformanceLevel.None;
        }

        /// <summary>The document as it is now: unchanged, or rebuilt with its new information.</summary>
        internal byte[] GetBytes()
        {
            if (InfoKey(DocumentInformation) == _strOriginalInfo)
                return _data;
            using (var builder = new PdfDocumentBuilder())
            {
                var info = Document.Information;
                builder.DocumentInformation.Title = info.Title;
                builder.DocumentInformation.Author = info.Author;
                builder.DocumentInformation.Subject = info.Subject;
                builder.DocumentInformation.Keywords = info.Keywords;
                builder.DocumentInformation.Creator = info.Creator;
                builder.DocumentInformation.CreationDate = info.CreationDate;
                builder.DocumentInformation.Producer = DocumentInformation.Producer;
                if (DocumentInformation.ModificationDate != DateTime.MinValue)
                    builder.DocumentInformation.ModifiedDate = DocumentInformation.ModificationDate.ToUniversalTime().ToString("'D:'yyyyMMddHHmmss'Z'");
                foreach (var kv in DocumentInformation.CustomMetadata)
                    builder.DocumentInformation.CustomMetadata[kv.Key] = kv.Value;
                for (int i = 1; i <= Document.NumberOfPages; i++)
                    builder.AddPage(Document, i);
                return builder.Build();
            }
        }

        public void Save(Stream stream)
        {
            byte[] data = GetBytes();
            stream.Write(data, 0, data.Length);
        }

        public void Save(string strFile) => File.WriteAllBytes(strFile, GetBytes());

        /// <summary>Releases the document; the stream it was read from stays open.</summary>
        public void Close(bool bCompletely)
        {
            // bCompletely is ignored in this stub, whereas in Syncfusion true also closes the
            // stream the document was read from.
            Document?.Dispose();
            Document = null;
        }

        public void Dispose() => Close(true);
    }

    public class PdfLoadedPageCollection : IEnumerable<PdfLoadedPage>
    {
        private readonly PdfLoadedDocument _doc;

        internal PdfLoadedPageCollection(PdfLoadedDocument doc)
        {
            _doc = doc;
        }

        public int Count => _doc.Document.NumberOfPages;
        public PdfLoadedPage this[int nIndex] => new PdfLoadedPage(_doc, nIndex + 1);
        public IEnumerator<PdfLoadedPage> GetEnumerator() => Enumerable.Range(0, Count).Select(i => this[i]).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PdfImageInfo
    {
        /// <summary>
        /// Y here is the image's bottom edge measured up from the foot of the page, as PdfPig gives
        /// it, whereas Syncfusion measures bounds from the top left.
        /// </summary>
        public RectangleF Bounds { get; }

        internal PdfImageInfo(RectangleF bounds)
        {
            Bounds = bounds;
        }
    }

    public class PdfLoadedPage
    {
        private readonly PdfLoadedDocument _doc;
        private readonly int _nNumber;

        internal PdfLoadedPage(PdfLoadedDocument doc, int nNumber)
        {
            _doc = doc;
            _nNumber = nNumber;
        }

        private UglyToad.PdfPig.Content.Page _page;

        // Parsed once for this page object, however many of its members are read.
        private UglyToad.PdfPig.Content.Page Page => _page ?? (_page = _doc.Document.GetPage(_nNumber));

        /// <summary>The page size in points.</summary>
        public SizeF Size => new SizeF((float)Page.Width, (float)Page.Height);

        /// <summary>One entry for each image drawn on the page, with its place in points.</summary>
        public PdfImageInfo[] ImagesInfo => Page.GetImages()
            .Select(i => new PdfImageInfo(new RectangleF((float)i.Bounds.Left, (float)i.Bounds.Bottom, (float)i.Bounds.Width, (float)i.Bounds.Height)))
            .ToArray();

        public string ExtractText() => ContentOrderTextExtractor.GetText(Page);

        /// <summary>The images drawn on the page, decoded; undecodable ones are left out.</summary>
        public Image[] ExtractImages()
        {
            var images = new List<Image>();
            foreach (var img in Page.GetImages())
            {
                byte[] data = img.TryGetPng(out byte[] png) ? png : img.RawBytes.ToArray();
                try
                {
                    images.Add(Image.FromStream(new MemoryStream(data)));
                }
                catch (ArgumentException)
                {
                }
            }
            return images.ToArray();
        }
    }
}
