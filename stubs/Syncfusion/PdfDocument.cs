// Stand-in for Syncfusion.Pdf: a new PDF, built through PdfPig's document builder, with pages of
// images or pages taken from a loaded document.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Syncfusion.Pdf
{
    public class PdfMargins
    {
        public float All { get; set; }
    }

    public class PdfPageSettings
    {
        /// <summary>The size of the next pages, in points.</summary>
        public SizeF Size { get; set; } = new SizeF(595, 842);
        public PdfMargins Margins { get; } = new PdfMargins();
    }

    public class PdfDocument : IDisposable
    {
        private PdfDocumentBuilder _builder = new PdfDocumentBuilder();

        public PdfPageSettings PageSettings { get; } = new PdfPageSettings();
        public PdfPageCollection Pages { get; }

        public PdfDocument()
        {
            Pages = new PdfPageCollection(this);
        }

        internal PdfPage AddPage()
        {
            SizeF size = PageSettings.Size;
            return new PdfPage(_builder.AddPage(size.Width, size.Height), size, PageSettings.Margins.All);
        }

        /// <summary>Appends pages nStart to nEnd (0-based, both included) of a loaded document.</summary>
        public void ImportPageRange(PdfLoadedDocument doc, int nStart, int nEnd)
        {
            for (int i = nStart; i <= nEnd; i++)
                _builder.AddPage(doc.Document, i + 1);
        }

        public void Save(Stream stream)
        {
            byte[] data = _builder.Build();
            stream.Write(data, 0, data.Length);
        }

        public void Save(string strFile) => File.WriteAllBytes(strFile, _builder.Build());

        public void Close(bool bCompletely)
        {
            _builder?.Dispose();
            _builder = null;
        }

        public void Dispose() => Close(true);
    }

    public class PdfPageCollection
    {
        private readonly PdfDocument _doc;

        internal PdfPageCollection(PdfDocument doc)
        {
            _doc = doc;
        }

        /// <summary>A new page of the size that PageSettings gives now.</summary>
        public PdfPage Add() => _doc.AddPage();
    }

    public class PdfPage
    {
        public PdfGraphics Graphics { get; }

        internal PdfPage(PdfPageBuilder page, SizeF size, float fMargin)
        {
            Graphics = new PdfGraphics(page, size, fMargin);
        }
    }
}

namespace Syncfusion.Pdf.Graphics
{
    /// <summary>Draws on a page; positions are in points from the top left of the margin box.</summary>
    public class PdfGraphics
    {
        private readonly PdfPageBuilder _page;
        private readonly SizeF _size;
        private readonly float _fMargin;

        internal PdfGraphics(PdfPageBuilder page, SizeF size, float fMargin)
        {
            _page = page;
            _size = size;
            _fMargin = fMargin;
        }

        public void DrawImage(PdfImage image, float x, float y, float fWidth, float fHeight)
        {
            double dLeft = _fMargin + x, dTop = _size.Height - _fMargin - y;
            _page.AddPng(image.Png, new PdfRectangle(dLeft, dTop - fHeight, dLeft + fWidth, dTop));
        }
    }

    public abstract class PdfImage
    {
        internal byte[] Png { get; set; }
    }

    /// <summary>An image from a stream in any format that System.Drawing reads.</summary>
    public class PdfBitmap : PdfImage
    {
        public PdfBitmap(Stream stream)
        {
            using (var img = Image.FromStream(stream))
            using (var png = new MemoryStream())
            {
                img.Save(png, ImageFormat.Png);
                Png = png.ToArray();
            }
        }
    }
}
