using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using PdfTools.Pdf2Pdf;
using Syncfusion.OCRProcessor;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;

namespace Evvitra.Common
{
	/// <summary>
	/// PDF helpers shared by Evvitra and GallaLor.
	/// </summary>
	public static class PDF
	{
		public enum ePDFALevel
		{
			None,
			PDFA1b,
			PDFA1a,
			PDFA2b,
			PDFA2a,
			PDFA2u,
			PDFA3b,
			PDFA3a,
			PDFA3u
		}

		/// <summary>
		/// A PDF, or for any other image file (TIFF scans) a PDF with one page for each frame.
		/// </summary>
		public static PdfLoadedDocument Load(this MemoryStream mem)
		{
			try
			{
				return new PdfLoadedDocument(mem);
			}
			catch (PdfException)
			{
				// not a PDF: build one from the image's frames
			}

			var docNew = new PdfDocument();
			docNew.PageSettings.Margins.All = 0;
			mem.Position = 0;
			using (Image img = Image.FromStream(mem))
			{
				int nFrames = img.GetFrameCount(FrameDimension.Page);
				for (int i = 0; i < nFrames; i++)
				{
					img.SelectActiveFrame(FrameDimension.Page, i);
					// The page gets the frame's size at its own resolution, 72 points an inch.
					float fWidth = img.Width * 72f / (img.HorizontalResolution > 0 ? img.HorizontalResolution : 72f);
					float fHeight = img.Height * 72f / (img.VerticalResolution > 0 ? img.VerticalResolution : 72f);
					docNew.PageSettings.Size = new SizeF(fWidth, fHeight);
					using (var frame = new MemoryStream())
					{
						img.Save(frame, ImageFormat.Png);
						frame.Position = 0;
						docNew.Pages.Add().Graphics.DrawImage(new PdfBitmap(frame), 0, 0, fWidth, fHeight);
					}
				}
			}
			using (var pdf = new MemoryStream())
			{
				docNew.Save(pdf);
				docNew.Close(true);
				return new PdfLoadedDocument(pdf);
			}
		}

		public static bool HasText(this PdfLoadedDocument doc)
		{
			return doc.Pages.Any(p => !string.IsNullOrWhiteSpace(p.ExtractText()));
		}

		/// <summary>
		/// The number of images on each page.
		/// </summary>
		public static IEnumerable<int> PageImagesCount(this PdfLoadedDocument doc)
		{
			return doc.Pages.Select(p => p.ImagesInfo.Length).ToList();
		}

		/// <summary>
		/// The text of all pages, one line break between pages.
		/// </summary>
		public static string GetText(this PdfLoadedDocument doc)
		{
			return string.Join(Environment.NewLine, doc.Pages.Select(p => p.ExtractText()));
		}

		public static ePDFALevel IsPDFA(this PdfLoadedDocument doc)
		{
			switch (doc.Conformance)
			{
				case PdfConformanceLevel.Pdf_A1B: return ePDFALevel.PDFA1b;
				case PdfConformanceLevel.Pdf_A1A: return ePDFALevel.PDFA1a;
				case PdfConformanceLevel.Pdf_A2B: return ePDFALevel.PDFA2b;
				case PdfConformanceLevel.Pdf_A2A: return ePDFALevel.PDFA2a;
				case PdfConformanceLevel.Pdf_A2U: return ePDFALevel.PDFA2u;
				case PdfConformanceLevel.Pdf_A3B: return ePDFALevel.PDFA3b;
				case PdfConformanceLevel.Pdf_A3A: return ePDFALevel.PDFA3a;
				case PdfConformanceLevel.Pdf_A3U: return ePDFALevel.PDFA3u;
				default: return ePDFALevel.None;
			}
		}

		/// <summary>
		/// Every PDF/A level is kept as it is; only a document without one is converted.
		/// </summary>
		public static bool ValidPdfaLevel(ePDFALevel level)
		{
			return level != ePDFALevel.None;
		}

		/// <summary>
		/// Converts the PDF in strmIn to PDF/A-1b into strmOut. With bKeepDocInfo the document
		/// information (producer, custom entries) is carried over. strLog tells what was done or
		/// why it failed.
		/// </summary>
		public static bool ConvertToPDFA(this Stream strmIn, Stream strmOut, bool bKeepDocInfo, out string strLog)
		{
			using (var conv = new Converter { Compliance = Compliance.PdfA1b, KeepDocumentInformation = bKeepDocInfo })
			{
				return conv.Convert(strmIn, strmOut, out strLog);
			}
		}

		/// <summary>
		/// Converts the PDF file to PDF/A-1b in place; on failure the file stays as it was and
		/// strErrMsg says why.
		/// </summary>
		public static bool ConvertToPDFA(this string strFile, bool bKeepDocInfo, out string strErrMsg)
		{
			strErrMsg = null;
			try
			{
				using (var strmIn = new MemoryStream(File.ReadAllBytes(strFile)))
				using (var strmOut = new MemoryStream())
				{
					if (!strmIn.ConvertToPDFA(strmOut, bKeepDocInfo, out string strLog))
					{
						strErrMsg = strFile + ": " + strLog;
						return false;
					}
					File.WriteAllBytes(strFile, strmOut.ToArray());
					return true;
				}
			}
			catch (Exception ex)
			{
				strErrMsg = strFile + ": " + ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Splits the document at runs of at least nSplitWhite empty white pages or nSplitBlack
		/// empty black pages (0 turns either off). A page is empty when at least dMinPercentWhite
		/// (or dMinPercentBlack) percent of its image's pixels are white (or black) and it has no
		/// text, neither in the document nor in the OCR's layoutResult; a page without an image or
		/// text is white. The empty pages of a run are dropped, and each part
		/// is saved as strOutFile_seiteNNN.pdf, NNN its first page. Without a run nothing is saved
		/// and no file is returned; on an error strErrMsg is set and null returned.
		/// </summary>
		public static string[] SplitPDF(this PdfLoadedDocument doc, string strOutFile, int nSplitWhite, int nSplitBlack,
			out int nEmptyPages, out string strErrMsg, double dMinPercentWhite, double dMinPercentBlack, OCRLayoutResult layoutResult)
		{
			nEmptyPages = 0;
			strErrMsg = null;
			try
			{
				int nPages = doc.Pages.Count;
				var empty = new char[nPages];
				for (int i = 0; i < nPages; i++)
				{
					// A page with text, in the document or recognised by the OCR, is never empty.
					PdfLoadedPage page = doc.Pages[i];
					string strOcrText = layoutResult?.Pages.FirstOrDefault(p => p.PageNumber == i + 1)?.Text;
					bool bText = !string.IsNullOrWhiteSpace(strOcrText) || !string.IsNullOrWhiteSpace(page.ExtractText());
					empty[i] = bText ? ' ' : EmptyPage(page, dMinPercentWhite, dMinPercentBlack);
				}

				// Pages of a long enough run of one colour separate the parts.
				var separator = new bool[nPages];
				for (int i = 0; i < nPages;)
				{
					int j = i;
					while (j < nPages && empty[j] == empty[i])
						j++;
					int nRun = empty[i] == 'W' ? nSplitWhite : empty[i] == 'B' ? nSplitBlack : 0;
					if (nRun > 0 && j - i >= nRun)
					{
						for (int k = i; k < j; k++)
							separator[k] = true;
						nEmptyPages += j - i;
					}
					i = j;
				}
				if (nEmptyPages == 0)
					return new string[0];

				var files = new List<string>();
				string strBase = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(strOutFile)), Path.GetFileNameWithoutExtension(strOutFile));
				for (int i = 0; i < nPages;)
				{
					if (separator[i])
					{
						i++;
						continue;
					}
					int j = i;
					while (j < nPages && !separator[j])
						j++;
					string strFile = strBase + "_seite" + (i + 1).ToString("000") + ".pdf";
					var part = new PdfDocument();
					part.ImportPageRange(doc, i, j - 1);
					part.Save(strFile);
					part.Close(true);
					files.Add(strFile);
					i = j;
				}
				return files.ToArray();
			}
			catch (Exception ex)
			{
				strErrMsg = "Das PDF konnte nicht aufgeteilt werden: " + ex.Message;
				return null;
			}
		}

		/// <summary>
		/// 'W' for an empty white page, 'B' for an empty black one, else ' '.
		/// </summary>
		private static char EmptyPage(PdfLoadedPage page, double dMinPercentWhite, double dMinPercentBlack)
		{
			Image[] images = page.ExtractImages();
			try
			{
				Image img = images.OrderByDescending(i => i.Width * i.Height).FirstOrDefault();
				if (img == null)
					return 'W';

				// Judged on a copy of at most 300 pixels a side.
				double dScale = Math.Min(1.0, 300.0 / Math.Max(img.Width, img.Height));
				int nWidth = Math.Max(1, (int)(img.Width * dScale)), nHeight = Math.Max(1, (int)(img.Height * dScale));
				int nWhite = 0, nBlack = 0;
				using (var bmp = new Bitmap(nWidth, nHeight))
				{
					using (var g = Graphics.FromImage(bmp))
						g.DrawImage(img, 0, 0, nWidth, nHeight);
					for (int y = 0; y < nHeight; y++)
					{
						for (int x = 0; x < nWidth; x++)
						{
							float fBrightness = bmp.GetPixel(x, y).GetBrightness();
							if (fBrightness >= 0.8f)
								nWhite++;
							else if (fBrightness <= 0.25f)
								nBlack++;
						}
					}
				}
				double dPixels = nWidth * nHeight;
				if (nWhite * 100.0 / dPixels >= dMinPercentWhite)
					return 'W';
				if (nBlack * 100.0 / dPixels >= dMinPercentBlack)
					return 'B';
				return ' ';
			}
			finally
			{
				foreach (var img in images)
					img.Dispose();
			}
		}
	}
}
