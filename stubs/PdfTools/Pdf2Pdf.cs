// Stand-in for the PDF-Tools library: its licence check (always refused, there is no key here)
// and a PDF/A-1b conversion that rebuilds the document with PdfPig's document builder, which
// writes the PDF/A identification and the output intent.
using System;
using System.IO;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Writer;

namespace PdfTools.Pdf2Pdf
{
    public static class License
    {
        private static string _strKey;

        public static void SetLicenseKey(string strKey)
        {
            _strKey = strKey;
        }

        /// <summary>Always false: the stand-in knows no valid key.</summary>
        public static bool IsValid => false;
    }

    public enum Compliance
    {
        PdfA1b,
    }

    public class Converter : IDisposable
    {
        public Compliance Compliance { get; set; } = Compliance.PdfA1b;

        /// <summary>Carries the document information (producer, custom entries) over.</summary>
        public bool KeepDocumentInformation { get; set; }

        /// <summary>Converts the PDF of input into output; false with the reason in strLog on failure.</summary>
        public bool Convert(Stream input, Stream output, out string strLog)
        {
            var log = new StringBuilder();
            try
            {
                var ms = new MemoryStream();
                input.CopyTo(ms);
                using (var doc = PdfDocument.Open(ms.ToArray()))
                using (var builder = new PdfDocumentBuilder { ArchiveStandard = PdfAStandard.A1B })
                {
                    if (KeepDocumentInformation)
                    {
                        var info = doc.Information;
                        builder.DocumentInformation.Title = info.Title;
                        builder.DocumentInformation.Author = info.Author;
                        builder.DocumentInformation.Subject = info.Subject;
                        builder.DocumentInformation.Keywords = info.Keywords;
                        builder.DocumentInformation.Creator = info.Creator;
                        builder.DocumentInformation.Producer = info.Producer;
                        builder.DocumentInformation.CreationDate = info.CreationDate;
                        builder.DocumentInformation.ModifiedDate = info.ModifiedDate;
                        foreach (var entry in info.DocumentInformationDictionary.Data)
                        {
                            if (entry.Value is UglyToad.PdfPig.Tokens.StringToken str && !builder.DocumentInformation.CustomMetadata.ContainsKey(entry.Key)
                                && Array.IndexOf(new[] { "Title", "Author", "Subject", "Keywords", "Creator", "Producer", "CreationDate", "ModDate" }, entry.Key) < 0)
                                builder.DocumentInformation.CustomMetadata[entry.Key] = str.Data;
                        }
                    }
                    for (int i = 1; i <= doc.NumberOfPages; i++)
                        builder.AddPage(doc, i);
                    byte[] data = builder.Build();
                    output.Write(data, 0, data.Length);
                    log.Append(doc.NumberOfPages).Append(" Seiten nach PDF/A-1b konvertiert");
                }
                strLog = log.ToString();
                return true;
            }
            catch (Exception ex)
            {
                strLog = log.Append("Konvertierung nach PDF/A-1b fehlgeschlagen: ").Append(ex.Message).ToString();
                return false;
            }
        }

        public void Dispose()
        {
        }
    }
}
