/*
 * Builds test inputs in memory: page bitmaps with one line of text or none, PNG bytes of them,
 * PDFs with image-only pages or with real text, and a multi-page TIFF written byte by byte. Page
 * gives the bitmaps; the other methods take them and return file bytes, and ScannedPdf goes
 * through Png for each page.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace Velvitra.Tests
{
    /// <summary>
    /// Scans made in the tests: pages of printed text, blank pages, PDFs of them and TIFFs.
    /// </summary>
    internal static class TestImages
    {
        /// <summary>A 150 dpi page image with one line of text, or blank without text.</summary>
        public static Bitmap Page(string strText, Color background)
        {
            // 1240 × 400 pixels at 150 dpi is about 8.27 × 2.67 inches, the width of an A4 page
            // and a strip of its height.
            var bmp = new Bitmap(1240, 400);
            bmp.SetResolution(150, 150);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(background);
                // A null text leaves only the background colour, which is the blank page.
                if (strText != null)
                    g.DrawString(strText, new Font(FontFamily.GenericSansSerif, 28), Brushes.Black, 40, 150);
            }
            return bmp;
        }

        public static byte[] Png(Bitmap bmp)
        {
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>A PDF with one image page for each bitmap, as a scanner writes it.</summary>
        public static byte[] ScannedPdf(params Bitmap[] pages)
        {
            using (var builder = new PdfDocumentBuilder())
            {
                foreach (Bitmap bmp in pages)
                    builder.AddPage(595, 192).AddPng(Png(bmp), new PdfRectangle(0, 0, 595, 192));
                return builder.Build();
            }
        }

        /// <summary>A PDF of one page of text.</summary>
        public static byte[] TextPdf(string strText)
        {
            using (var builder = new PdfDocumentBuilder())
            {
                // 595 × 842 points is A4; the text sits in the built-in Helvetica font, so the
                // page has extractable text and no image.
                builder.AddPage(595, 842).AddText(strText, 12, new PdfPoint(50, 700), builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica));
                return builder.Build();
            }
        }

        /// <summary>A multi-page TIFF: 8-bit grey, uncompressed, one strip a page.</summary>
        public static byte[] Tiff(params Bitmap[] pages)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Little-endian TIFF header; the four zero bytes after it hold the first IFD offset
            // until the first page is written.
            w.Write(new byte[] { 0x49, 0x49, 42, 0 });
            w.Write(0u);
            // Position of the offset that must point at the next IFD: first the header slot, then
            // each IFD's trailing next-offset.
            long nLink = 4;
            foreach (Bitmap bmp in pages)
            {
                long nData = ms.Position;
                for (int y = 0; y < bmp.Height; y++)
                    for (int x = 0; x < bmp.Width; x++)
                        w.Write((byte)(bmp.GetPixel(x, y).GetBrightness() * 255));
                // TIFF wants IFDs at even offsets, so an odd-length strip gets one pad byte.
                if (ms.Position % 2 == 1)
                    w.Write((byte)0);
                long nIfd = ms.Position;
                // Goes back to patch the previous link with this IFD's offset, then returns to
                // write the IFD.
                ms.Position = nLink;
                w.Write((uint)nIfd);
                ms.Position = nIfd;
                var tags = new (ushort Tag, ushort Type, uint Value)[]
                {
                    (256, 4, (uint)bmp.Width), (257, 4, (uint)bmp.Height), (258, 3, 8), (259, 3, 1), (262, 3, 1),
                    (273, 4, (uint)nData), (277, 3, 1), (278, 4, (uint)bmp.Height), (279, 4, (uint)(bmp.Width * bmp.Height)),
                };
                w.Write((ushort)tags.Length);
                foreach (var t in tags)
                {
                    w.Write(t.Tag);
                    w.Write(t.Type);
                    w.Write(1u);
                    // Each entry is 12 bytes; a SHORT value sits left-justified in the 4-byte
                    // value field, so it is padded with two zero bytes.
                    if (t.Type == 3)
                    {
                        w.Write((ushort)t.Value);
                        w.Write((ushort)0);
                    }
                    else
                        w.Write(t.Value);
                }
                nLink = ms.Position;
                // The last page's next-IFD offset stays zero and ends the chain.
                w.Write(0u);
            }
            return ms.ToArray();
        }
    }
}
