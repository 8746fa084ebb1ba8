/*
 * Command-line entry point that checks both licences, parses the arguments into ProgOptions and
 * loads the input file into memory as a PDF. With check mode it only reports through the exit code
 * whether OCR is needed. Otherwise it copies the options into Ocr.Opts, stops when OCR is not
 * needed unless forced, and calls Ocr.DoOcr. Every outcome maps to an eErrors value returned as
 * the exit code, and any exception is printed and becomes eErrors.exception.
 */
using System;
using BurnSystems.CommandLine;
using BurnSystems.CommandLine.ByAttributes;
using System.IO;
using Evvitra.Common;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf;
using Syncfusion.OCRProcessor;
using System.Linq;
using System.Reflection;

namespace GallaLor
{
    /// <summary>
    /// Argument binding only. Main copies these properties into Options field by field, so a new
    /// option needs a matching field there and an assignment in Main.
    /// </summary>
    internal class ProgOptions
    {
        [NamedArgument(ShortName = 's', LongName = "splitwhite")]
        public int SplitOnEmptyWhitePages { get; set; }
        [NamedArgument(ShortName = 'w', LongName = "minpercentwhite", DefaultValue = "99.5")]
        public double MinPercentWhite { get; set; }
        [NamedArgument(ShortName = 'b', LongName = "splitblack")]
        public int SplitOnEmptyBlackPages { get; set; }
        [NamedArgument(ShortName = 'k', LongName = "minpercentblack", DefaultValue = "95")]
        public double MinPercentBlack { get; set; }
        [NamedArgument(ShortName = 'f', LongName = "force")]
        public bool Force { get; set; }
        [NamedArgument(ShortName = 'r', LongName = "detectrotation")]
        public bool DetectRotation { get; set; }
        /// <summary>
        /// Main actually returns eErrors values here: success (0) when OCR is needed,
        /// ocr_not_neccessary (4) when it is not, and exception (3) on failure.
        /// </summary>
        [NamedArgument(ShortName = 'c', LongName = "check",HelpText = "testen, ob OCR notwendig: InputFile /check => 0: OCR notwendig, 1: OCR nicht notwendig, 2: Fehler")]
        public bool CheckOcrNeccessary { get; set; }
        [NamedArgument(ShortName = 'x', LongName = "ignoreimagecount")]
        public bool IgnoreImageCount { get; set; }
        [NamedArgument(ShortName = 'l', LongName = "language", DefaultValue = "deu")]
        public string Language { get; set; }
        [NamedArgument(ShortName = 'p', LongName = "pdfa")]
        public bool ConvertToPDFA { get; set; }
        [UnnamedArgument(HelpText = "Eingabedatei", IsRequired = true)]
        public string InputFile { get; set; }
        [UnnamedArgument(HelpText = "Ausgabedatei", IsRequired = false)]
        public string OutputFile { get; set; }
        [NamedArgument(ShortName = 'd', LongName ="datadir", HelpText = "Trainingsdaten aus diesem Verzeichnis werden benutzt. Vorgabewert ist 'ocrdata'. Ausserdem werden ocrdata_fast und ocrdata_best mitgeliefert.")]
        public string DataDir { get; set; }
        /// <summary>
        /// Main casts this to byte. Values other than 0 and 1 select the slowest mode, and negative
        /// values wrap, so -1 becomes 255.
        /// </summary>
        [NamedArgument(ShortName = 'a', LongName = "accuracy", HelpText = "Genauigkeit des OCR (0-2). 0 = geringste Genauigkeit - am schnellsten, 2 = höchste Genauigkeit - am langsamsten")]
        public int Accuracy { get; set; }
    }
    /// <summary>
    /// Enforces the output-file rule after parsing, since the attributes alone mark OutputFile as
    /// optional.
    /// </summary>
    internal class CheckOCRFilter : ICommandLineFilter
    {
        public void BeforeParsing(BurnSystems.CommandLine.Parser evaluator)
        {
        }
        public void AfterParsing(BurnSystems.CommandLine.Parser evaluator)
        {
            // Looks up the key "check". Without it, at least two unnamed arguments, the input and
            // the output, are required.
            if (!evaluator.NamedArguments.ContainsKey("check") && evaluator.UnnamedArguments.Count < 2)
            {
                evaluator.AddError("if option -check is not given, an output file is required");
            }
        }//AfterParsing
    }//Class CheckOCRFilter

    internal static class Program
    {
        /// <summary>
        /// Values are implicit: success 0, argument_error 1, file_error 2, exception 3,
        /// ocr_not_neccessary 4.
        /// </summary>
        private enum eErrors
        {
            success = 0,
            argument_error,
            file_error,
            exception,
            ocr_not_neccessary
        }
        static int Main(string[] args)
        {
            //Lizenzen prüfen
            bool bFail = false;
            // Both licences are checked before returning, so each invalid one gets reported.
            if (!PDFToolsLicence.LicenseValid)
            {
                Console.Error.WriteLine("Ungültige PDF-Tools Lizenz");
                bFail = true;
            }
            if (!SyncFusionLicense.LicenseValid)
            {
                Console.Error.WriteLine("Ungültige SyncFusion Lizenz");
                bFail = true;
            }
            if (bFail)
                return (int)eErrors.exception;
            //übergebene Argumente prüfen
            try
            {
                var parser = new ByAttributeParser<ProgOptions>();
                // A parse failure shows usage and returns argument_error.
                if (!parser.PrepareParser(args, new ICommandLineFilter[] { new CheckOCRFilter() }).ParseOrShowUsage())//Fehler in den Argumenten?
                    return (int)eErrors.argument_error;
                var options = parser.FillObject();//Programm-Optionen laden
                if (options == null)//Programmende bei /check, --version oder -?
                    return (int)eErrors.success;

                //Eingabedatei ermitteln 
                string strSrc = options.InputFile;

                //testen, ob aus originaler .tmp-Datei oder über Pipe eingelesene Datei ist
                string strExt = Path.GetExtension(strSrc).ToLower();
                // The extension is lower-cased, so ".PDF" and ".TMP" count too. Any other
                // extension makes CheckOcr report OCR as needed.
                bool bPdf = strExt == ".pdf" || strExt == ".tmp";

                //einlesen
                using MemoryStream mem = new MemoryStream(File.ReadAllBytes(strSrc));
                // Input length, passed on to DoOcr as the buffer size hint.
                var lenSrc = mem.Length;
                using PdfLoadedDocument pdfDoc = mem.Load();

                //testen, ob aktuell keine OCR notwendig
                if (options.CheckOcrNeccessary)
                {
                    //testen, ob OCR notwendig ist
                    if (!Ocr.CheckOcr(pdfDoc, !options.IgnoreImageCount, bPdf))
                        return (int)eErrors.ocr_not_neccessary;
                    // In check mode, success means OCR is needed. No output file is written.
                    return (int)eErrors.success;
                }

                Assembly asmOcr = Assembly.GetEntryAssembly();
                //Optionen setzen
                Ocr.Opts = new Options
                {
                    DataDir = options.DataDir ?? "ocrdata",
                    Accuracy = (byte)options.Accuracy,
                    Language = options.Language,
                    DetectRotation = options.DetectRotation,
                    SplitOnEmptyBlackPages = options.SplitOnEmptyBlackPages,
                    MinPercentBlack = options.MinPercentBlack,
                    SplitOnEmptyWhitePages = options.SplitOnEmptyWhitePages,
                    MinPercentWhite = options.MinPercentWhite,
                    ConvertToPDFA = options.ConvertToPDFA
                };
                //evtl. Datei bereits hier prüfen und evtl. abbrechen
                if (!options.Force && !Ocr.CheckOcr(pdfDoc, !options.IgnoreImageCount, bPdf))
                    return (int)eErrors.ocr_not_neccessary;

                // Present here because check mode has already returned and CheckOCRFilter demands
                // a second unnamed argument otherwise.
                string strOut = options.OutputFile;
                // The document stays open until DoOcr has saved it. The using declarations dispose
                // it and the stream when Main returns.
                Ocr.DoOcr(pdfDoc, (int)lenSrc, strOut);
            }
            catch (Exception ex)
            {
                // The full exception text goes to standard error, followed by the inner exception
                // on its own.
                Console.Error.WriteLine(ex.ToString());
                if (ex.InnerException != null)
                    Console.Error.WriteLine(ex.InnerException.ToString());
                return (int)eErrors.exception;
            }
            // Reached after DoOcr finishes even when the split step produced an error message,
            // because that message is only printed.
            return (int)eErrors.success;
        }//Main
        
    }//Class Program
}//Namespace GallaLor
