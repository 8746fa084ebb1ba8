using System;
using System.IO;
using System.Security.Cryptography;
using Syncfusion.Pdf.Parsing;

namespace Velvitra.Evvitra
{
    /// <summary>
    /// Class for scanned input, either TIFF or PDF
    /// </summary>
    public class ScanInput : IDisposable
    {
        /// <summary>
        /// Holds the whole file in memory, so the source file is not held open after Load returns.
        /// </summary>
        public MemoryStream Stream { get; private set; }
        /// <summary> The file referencing this ScanInput is PDF. </summary>
        public PdfLoadedDocument Document { get; private set; }
        public string FileName { get; private set; }

        /// <summary>
        /// Document input item, PDF or TIFF.
        /// </summary>
        public ScanInput()
        {
        }

        /// <summary>
        /// Loads at once; read errors from File.ReadAllBytes propagate to the caller.
        /// </summary>
        public ScanInput(string FileName)
        {
            Load(FileName);
        }

        /// <summary>
        /// Loads the document with the given name. 
        /// </summary>
        public void Load(string fileName)
        {
            /// Close the old file.
            Close();

            /// Keep track of filename.
            FileName = fileName;

            /// Read document into this memory stream.
            Stream = new MemoryStream(File.ReadAllBytes(FileName));

            // A parse failure leaves Document null, which marks the input as TIFF; Stream still
            // holds its bytes.
            try
            {
                Document = new PdfLoadedDocument(Stream);
            }
            catch
            {
                // not a PDF
            }
        }

        public void CopyFrom(Stream stream)
        {
            Document.Close(false);
            try {
                // A MemoryStream built over a byte array cannot grow, so SetLength beyond its size
                // throws NotSupportedException and the buffer is replaced by a growable one.
                Stream.SetLength(stream.Length);
                Stream.Position = 0;
                stream.Position = 0;
                stream.CopyTo(Stream);
                Stream.Position = 0;
            } catch (NotSupportedException) {
                Stream.Dispose();
                Stream = new MemoryStream((int)stream.Length);
                stream.Position = 0;
                stream.CopyTo(Stream);
                Stream.Position = 0;
            }

            Document = new PdfLoadedDocument(Stream);
        }

        public void SaveTo(string strFile)
        {
            using (FileStream file = new FileStream(strFile, FileMode.Create, FileAccess.Write))
            {
                // Rewind first, because an earlier read or copy leaves the position at the end.
                Stream.Position = 0;
                Stream.CopyTo(file);
                FileName = strFile;
            }
        }

        public byte[] SaveToBlob()
        {
            Stream.Position = 0;
            byte[] b = new byte[Stream.Length];
            Stream.Read(b, 0, b.Length);
            return b;
        }

        public void Close()
        {
            if (Document != null)
            {
                Document.Close(true);  // Wichtig, sonst wird das Memory Stream mit geschlossen.
                Document = null;
                Stream = null;
            }

            if (Stream != null)
                Stream.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
