/*
 * Parses one ini section into the settings of a single scan service: folders, database connection,
 * OCR options, file type lists, path mappings, XML and XPath rules, SQL commands and a per-service
 * Serilog logger. ReadSettings sets each property from its key, fills defaults for empty values,
 * and returns false when SourceDir, DestDir or FileTypes is missing; GlobalSettings then drops the
 * section. After the file keys are read, it asks the database for a separate document database
 * connection. TransformPath later rewrites paths using the prefix mappings read here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Velvitra.Ext.Data;
using Velvitra.Ext;
using Serilog;

namespace Velvitra.Evvitra
{
    internal class ScanServiceSettings
    {
        /// <summary>
        /// Chosen by casting the ini integer UseFileDate directly, so 0 selects useDateImport and 3
        /// selects useDateEarliest.
        /// </summary>
        internal enum UseDateOption : byte
        {
            useDateImport = 0,
            useDateLastModifed,
            useDateCreated,
            useDateEarliest
        }

        internal string Name { get; private set; }

        /// <summary>
        /// Ordered prefix/replacement pairs; TransformPath applies the first prefix that matches.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _pathMappings = new List<KeyValuePair<string, string>>();

        internal IList<KeyValuePair<string, string>> PathMappings => _pathMappings;

        /// <summary>
        /// Connection string after Utils.PrepareConnString; DocumentDatabase falls back to it.
        /// </summary>
        internal string Database { get; set; }
        internal string DocumentDatabase { get; set; }
        internal bool StoreDocumentsInDatabase { get; private set; }
        internal string EntryText { get; private set; } = "Eingangspost";
        internal string SrcDir { get; private set; }
        internal string DestDir { get; private set; }
        internal string LogFile { get; private set; }
        internal string Location { get; private set; }

        // OCR
        internal string OcrLanguage { get; private set; } = "deu";

        public string OcrDataDir { get; set; } = string.Empty;
        public byte OcrAccuracy { get; set; } = 1;
        private string _strAssignTo;
        public bool OcrDetectRotation { get; set; }
        public int OcrSplitOnEmptyWhitePages { get; set; }
        public int OcrSplitOnEmptyBlackPages { get; set; }
        public bool RemoveEmptyBlackPages { get; private set; }
        public bool RemoveEmptyWhitePages { get; private set; }
        public double OcrMinBlackLevelPercent { get; set; }
        public double OcrMinWhiteLevelPercent { get; set; }
        public bool OcrIgnoreImageCount { get; set; }

        internal string AssignTo => _strAssignTo;

        internal string XmlFileExtension { get; private set; }

        internal string XmlPathForAkte { get; private set; }

        internal string XmlPathForBet { get; private set; }

        internal string XmlPathForFile => _strXmlPathForFile;

        internal Dictionary<string, string> XmlNamespaces { get; } = new Dictionary<string, string>();
        private string _strXmlPathForFile;
        internal bool KeepFilenames => _bKeepFilenames;

        internal Dictionary<string, XPathExpression> XPathVars { get; } = new Dictionary<string, XPathExpression> ();

        internal List<string> SqlCommands { get; } = new List<string>();

        internal List<string> Extensions { get; private set; } = new List<string>();

        internal List<string> ExtsWithInfo { get; private set; } = new List<string>();

        internal List<string> OcrExtensions { get; private set; } = new List<string>();

        internal bool UseImageOnly { get; private set; }
        internal bool Inbox { get; private set; }
        internal bool JahresOrdner { get; private set; }

        /// <summary>
        ///  NoInfoInFilename
        /// </summary>
        internal bool IgnoreAkteInFilename { get; private set; }

        /// <summary>
        /// CutNumbersFromInfo
        /// </summary>
        internal bool CutNumbersFromInfo { get; private set; }

        internal bool SearchAzInPDF { get; private set; }
        internal bool ConvertToPDFA { get; private set; }

        internal UseDateOption UseFileDate { get; private set; }
        private bool _bKeepFilenames;
        private bool _bDebugLog = false;
        internal bool DebugLog => _bDebugLog;
        private Serilog.ILogger _logger;
        internal Serilog.ILogger Logger => _logger;

        /// <summary>
        /// Fields are assigned in order, so a false return still leaves everything up to the file
        /// type lists set. The logger and the database lookup are only done for accepted sections.
        /// </summary>
        public bool ReadSettings(IniFile.IniSection s)
        {
            Name = s.Name;
            SrcDir = s.GetVal("SourceDir");
            DestDir = s.GetVal("DestDir");
            LogFile = s.GetVal("LogFile");
            Location = s.GetVal("Location");
            EntryText = s.GetVal("EntryText");
            _strAssignTo = s.GetVal("AssignTo");

            Database = s.GetVal("Database");
            if (string.IsNullOrEmpty(Database))
            {
                // An empty Database key falls back to the name RALMEVO before preparation.
                Database = "RALMEVO";
            }
            Database = Utils.PrepareConnString(Database);

            StoreDocumentsInDatabase = s.GetIntVal("StoreDocumentsInDatabase").GetValueOrDefault() != 0;

            OcrLanguage = s.GetVal("OcrLanguage");
            if (string.IsNullOrEmpty(OcrLanguage))
            {
                OcrLanguage = "deu";
            }
            OcrDataDir = s.GetVal("OcrDataDir");
            if (string.IsNullOrEmpty(OcrDataDir)) {
                // Only consulted when OcrDataDir is empty: a nonzero OcrFast picks ocrdata_fast,
                // otherwise ocrdata is used.
                var useFastData = s.GetIntVal("OcrFast").GetValueOrDefault() != 0;
                OcrDataDir = useFastData ? "ocrdata_fast" : "ocrdata";
            }
            // A missing OcrAccuracy gives 1, matching the property initializer.
            OcrAccuracy = (byte)s.GetIntVal("OcrAccuracy").GetValueOrDefault(1);
            OcrSplitOnEmptyWhitePages = s.GetIntVal("OcrSplitOnEmptyWhitePages").GetValueOrDefault();
            OcrSplitOnEmptyBlackPages = s.GetIntVal("OcrSplitOnEmptyBlackPages").GetValueOrDefault();
            OcrMinWhiteLevelPercent = s.GetDoubleVal("OcrMinWhiteLevelPercent").GetValueOrDefault();
            RemoveEmptyWhitePages = s.GetIntVal("RemoveEmptyWhitePages").GetValueOrDefault() != 0;
            RemoveEmptyBlackPages = s.GetIntVal("RemoveEmptyBlackPages").GetValueOrDefault() != 0;
            OcrMinBlackLevelPercent = s.GetDoubleVal("OcrMinBlackLevelPercent").GetValueOrDefault();
            OcrDetectRotation = s.GetIntVal("OcrDetectRotation").GetValueOrDefault() != 0;
            OcrIgnoreImageCount = s.GetIntVal("OcrIgnoreImageCount").GetValueOrDefault() != 0;
            _bDebugLog = s.GetIntVal("DebugLog").GetValueOrDefault() != 0;

            if (string.IsNullOrEmpty(EntryText))
                EntryText = "Eingangspost";

            // Cleared first so that a repeated call does not append to earlier mappings.
            _pathMappings.Clear();
            // Indexes 0 to 9 are all checked, so a gap such as a missing pair 3 does not stop
            // later pairs. A pair with either side empty is skipped.
            for (var i = 0; i <= 9; i++)
            {
                var val1 = s.GetVal($"PathReplacePrefix{i}");
                var val2 = s.GetVal($"PathReplaceBy{i}");
                if (!string.IsNullOrEmpty(val1) && !string.IsNullOrEmpty(val2))
                {
                    // A bare drive such as "S:" becomes "S:\" so the remainder stays relative.
                    // Mapping S: to \\srv\share then turns S:\in\a.pdf into \\srv\share\in\a.pdf.
                    // With plain "S:" the rest would be the rooted "\in\a.pdf", which Path.Combine
                    // returns unchanged.
                    if (val1.Length == 2 && val1[1] == ':')
                        val1 += "\\";
                    _pathMappings.Add(new KeyValuePair<string, string>(val1, val2));
                }
            }
            // An empty separator array splits on whitespace, and missing dots are added, so "pdf
            // .tif" gives ".pdf" and ".tif". Extensions keep their case, while the two lists below
            // are upper-cased, for example ".PDF".
            Extensions = (from i in s.GetVal("FileTypes").Split(new char[0], StringSplitOptions.RemoveEmptyEntries)
                          select i.StartsWith(".") ? i : "." + i).ToList();
            ExtsWithInfo = (from i in s.GetVal("FileTypesWithInfo").Split(new char[0], StringSplitOptions.RemoveEmptyEntries)
                            select i.StartsWith(".") ? i.ToUpper() : "." + i.ToUpper()).ToList();
            OcrExtensions = (from i in s.GetVal("OcrFileTypes").Split(new char[0], StringSplitOptions.RemoveEmptyEntries)
                             select i.StartsWith(".") ? i.ToUpper() : "." + i.ToUpper()).ToList();
            // Without source and destination folders, or without at least one file type, the
            // section is rejected.
            if (string.IsNullOrEmpty(SrcDir) || string.IsNullOrEmpty(DestDir)
                || Extensions == null || Extensions.Count == 0)
            {
                return false;
            }

            // Inverted keys: UseImageOnly is true unless UseXST is nonzero, and Inbox is true
            // unless NoInbox is nonzero.
            UseImageOnly = s.GetIntVal("UseXST").GetValueOrDefault(0) == 0;
            Inbox = s.GetIntVal("NoInbox").GetValueOrDefault(0) == 0;
            _bKeepFilenames = s.GetIntVal("KeepFilenames").GetValueOrDefault(0) != 0;
            JahresOrdner = s.GetIntVal("JahresOrdner").GetValueOrDefault(0) != 0;
            CutNumbersFromInfo = s.GetIntVal("CutNumbersFromInfo").GetValueOrDefault(0) != 0;
            // The key name differs from the property name here, and also for SearchAzInPDF, which
            // reads ReadAZfromPDF.
            IgnoreAkteInFilename = s.GetIntVal("IgnoreInfoInFilename").GetValueOrDefault(0) != 0;
            ConvertToPDFA = s.GetIntVal("PDFAConversion").GetValueOrDefault(0) != 0;
            SearchAzInPDF = s.GetIntVal("ReadAZfromPDF").GetValueOrDefault(0) != 0;
            UseFileDate = (UseDateOption)s.GetIntVal("UseFileDate").GetValueOrDefault(0);
            var strNamespace = s.GetVal("XmlNameSpace");
            XmlNamespaces.Clear();
            if (!string.IsNullOrEmpty(strNamespace))
            {
                // "a=urn:x; b = urn:y" gives a→urn:x and b→urn:y after trimming. Entries that do
                // not split into exactly two non-empty parts around '=' are skipped, and a
                // repeated prefix keeps its last value.
                foreach (var strEntry in strNamespace.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var strPair = strEntry.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    if (strPair.Length == 2)
                        XmlNamespaces[strPair[0].Trim()] = strPair[1].Trim();
                }
            }

            SqlCommands.Clear();
            XPathVars.Clear();
            // Keys are scanned in the order the section returns them, and the prefix tests are
            // case-sensitive; SqlCommand values are kept in that order.
            foreach (IniFile.IniSection.IniKey key in s.Keys)
            {
                if (key.Name.StartsWith("XPathVar_"))
                {
                    // XPathVar_Az stores its compiled expression under Az. An invalid expression
                    // throws XPathException out of ReadSettings.
                    var xp = XPathExpression.Compile(key.Value);
                    XPathVars[key.Name.Substring(9)] = xp;
                }
                else if (key.Name.StartsWith("SqlCommand"))
                    SqlCommands.Add(key.Value);
            }

            XmlPathForAkte = s.GetVal("XmlPathAkte");
            XmlPathForBet = s.GetVal("XmlPathBeteiligter");
            _strXmlPathForFile = s.GetVal("XmlPathFilename");
            XmlFileExtension = s.GetVal("XmlFileExtension");
            // A non-empty extension gets a leading dot, so "xml" becomes ".xml"; an empty one
            // stays empty.
            if (!string.IsNullOrEmpty(XmlFileExtension) && !XmlFileExtension.StartsWith("."))
                XmlFileExtension = "." + XmlFileExtension;

            if (!string.IsNullOrEmpty(LogFile))
            {
                // The level is Debug when the section's DebugLog is nonzero. Files roll daily and
                // at 1 GiB, 31 files are kept, and output is flushed every 60 seconds. {Scope} is
                // filled by loggers derived with a Scope property, such as
                // SettingsWithScopedLogger.
                _logger = new LoggerConfiguration()
                          .MinimumLevel.Is(_bDebugLog ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Information)
                          .WriteTo.File(LogFile, outputTemplate: "{Timestamp:dd.MM.yyyy HH:mm:ss.fff} [{Level:u3}] {Scope} {Message:lj}{NewLine}{Exception}", rollingInterval: Serilog.RollingInterval.Day, rollOnFileSizeLimit: true, fileSizeLimitBytes: 1024*1024*1024, retainedFileCountLimit: 31, flushToDiskInterval:TimeSpan.FromSeconds(60))
                          .CreateLogger();
            }
            else
            {
                // Logger.None discards events, so callers can log without null checks when no
                // LogFile is set.
                _logger = Serilog.Core.Logger.None;
            }

            // Runs after the logger exists because its error path logs. Its result is not used, so
            // a database error still leaves the section accepted.
            ReadDSbSettings();

            return true;
        }

        /// <summary>
        /// Reads TEXT1 of the SYSTEM row with ART 'datenbanktexte' as the document database; null
        /// or empty means documents use Database. Only DbException is caught, logged, and turned
        /// into false.
        /// </summary>
        private bool ReadDSbSettings()
        {
            try
            {
                using (SqlBaseEnv sbe = Utils.Env(Database))
                {
                    DocumentDatabase = sbe.InitCmd("select TEXT1 from SYSTEM where ART='datenbanktexte'").ExecScalar() as string;

                    if (string.IsNullOrEmpty(DocumentDatabase))
                        DocumentDatabase = Database;
                    else
                        DocumentDatabase = Utils.PrepareConnString(DocumentDatabase);
                }
            }
            catch (System.Data.Common.DbException e)
            {
                _logger.Error("Ausnahme in ReadDbSettings: {error}", e.Message);
                return false;
            }

            return true;
        }

        internal string TransformPath(string strPath)
        {
            foreach (var item in _pathMappings)
            {
                // Case-insensitive prefix match: "C:\" mapped to "D:\data" turns c:\in\x.pdf into
                // D:\data\in\x.pdf.
                if (strPath.StartsWith(item.Key, StringComparison.CurrentCultureIgnoreCase))
                    return System.IO.Path.Combine(item.Value, strPath.Substring(item.Key.Length));
            }
            // A path with no matching prefix is returned unchanged.
            return strPath;
        }
    }
}
