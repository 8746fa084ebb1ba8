/*
 * Static helpers for the Evvitra scan services: they load the global settings once, build SqlBase
 * connection strings, check and upgrade each service's database at start, send log messages to
 * every service logger, decide whether a scanned file should go to OCR and count its pages, and
 * find a free file name. The static constructor runs before any member is used and fills Settings,
 * AssemblyDir and the sql.ini path that PrepareConnString later adds to connections. InitDatabases
 * opens environments through Env and may pass a text read from the database through
 * PrepareConnString. SuggestOcr relies on IsPdf and IsTiff and counts TIFF frames through
 * TiffFrameCount.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Evvitra.Common;
using Velvitra.Ext.Data;
using Velvitra.Ext.Utils;
using Syncfusion.Pdf;

namespace Velvitra.Evvitra
{
    internal enum eNewFileError
    {
        OK,
        FileOpen,
        NoDestDir,
        NoHistoryEntry,
        FileCorrupt,
        InternalError
    }

    static class Utils
    {
        internal const string OcrHArt = " (OCR ausstehend)";
        internal const string OcrMaxHArt = " (OCR: zu viele Versuche)";
        static readonly Regex regExIni = new Regex(@"(^|;)\s*ini(\s*|)=", RegexOptions.IgnoreCase);
        /// <summary>
        /// Path given as INI in every connection string built by PrepareConnString; it stays null
        /// when neither a file nor a setting supplies one.
        /// </summary>
        static readonly string _strSqlIni;

        static Utils()
        {
            try
            {
                AssemblyDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                Settings = new GlobalSettings();
                Settings.ReadSettings();
                _strSqlIni = null;
                // An sql.ini beside the entry assembly is the default, and a non-empty SqlIni
                // setting replaces it without any check that the file it names exists.
                string path = Path.Combine(AssemblyDir, "sql.ini");
                if (File.Exists(path))
                {
                    _strSqlIni = path;
                }
                if (!string.IsNullOrEmpty(Settings.SqlIni))
                {
                    _strSqlIni = Settings.SqlIni;
                }
            }
            catch (Exception)
            {
                // Without its settings Evvitra cannot work: the first use of Utils reports why.
                throw;
            }
        }

        public static GlobalSettings Settings { get; }

        public static string AssemblyDir { get; }

        public static string PrepareConnString(string strDatabase)
        {
            Dictionary<string, string> connDict;
            // A '=' after the first character marks a full connection string, whose missing User
            // and Password get defaults; anything else, including text starting with '=', is taken
            // as a bare database name, so "DOCS" becomes Initial Catalog=DOCS with default user,
            // password and IsolationLevel RL.
            if (strDatabase.IndexOf('=') > 0)
            {
                connDict = Velvitra.Ext.Utils.Utils.ParseConnectionString(strDatabase.Trim());
                if (!connDict.ContainsKey("User"))
                {
                    connDict["User"] = "sysadm";
                }
                if (!connDict.ContainsKey("Password"))
                {
                    connDict["Password"] = "<db-password>";
                }
            }
            else
            {
                connDict = new Dictionary<string, string>(new Velvitra.Ext.Utils.Utils.StringComparerNoCase());
                connDict["Initial Catalog"] = strDatabase;
                connDict["User"] = "sysadm";
                connDict["Password"] = "<db-password>";
                connDict["IsolationLevel"] = "RL";
            }
            // An INI key the caller already gave wins over the configured sql.ini.
            if (!connDict.ContainsKey("INI") && !string.IsNullOrEmpty(_strSqlIni))
            {
                connDict["INI"] = _strSqlIni;
            }
            return Velvitra.Ext.Utils.Utils.MakeConnectionString(connDict);
        }

        public static SqlBaseEnv Env(string strDbConn)
        {
            SqlBaseEnv env = new SqlBaseEnv(strDbConn, true);
            return env;
        }

        internal static bool InitDatabases(string version)
        {
            // Services are checked in order, and the first failure returns false, so later
            // services are not checked at all.
            foreach (ScanServiceSettings sss in Settings.Services)
            {
                string dbFiles = null;
                // Up to six attempts per service: success sets the counter to 6 to leave the loop,
                // and only error code 9268 on attempts 0 to 4 leads to a 10 s wait and a retry, so
                // at most five waits occur.
                for (int retryAttemp = 0; retryAttemp < 6; retryAttemp++)
                {
                    try
                    {
                        using (SqlBaseEnv env = Env(sss.Database))
                        {
                            if (!env.TableExists("OCRQUEUE"))
                            {
                                sss.Logger.Error("Die Tabelle OCRQUEUE existiert nicht in {db}",
                                    SqlBaseHelper.FilterConnString(sss.Database));
                                return false;
                            }

                            // Each schema or data change is committed and a new transaction begun,
                            // so it is stored before the next statement runs on the same
                            // environment.
                            if (!env.ColumnExists("OCRQUEUE", "LOGSCOPE"))
                            {
                                env.InitCmd("alter table OCRQUEUE add LOGSCOPE char(254)").ExecNonQuery();
                                env.Commit().BeginTransaction();
                            }

                            if (!env.ColumnExists("RELEASE", "EVVITRA"))
                            {
                                env.CreateMissingColumn("RELEASE", "EVVITRA", "char(16)");
                                env.Commit().BeginTransaction();
                            }

                            // A null or differing EVVITRA value causes the update, so the column
                            // holds the running version after each start.
                            if (env.InitCmd("select EVVITRA from RELEASE").ExecScalar() as string != version)
                            {
                                env.InitCmd("update RELEASE set EVVITRA = :1", env.CCmdArg(version)).ExecNonQuery();
                                env.Commit().BeginTransaction();
                            }

                            if (sss.StoreDocumentsInDatabase)
                            {
                                // The document database comes from the SYSTEM text
                                // 'datenbanktexte' when present and is normalized by
                                // PrepareConnString; when it is empty, the service database itself
                                // holds the documents.
                                dbFiles = env.InitCmd("select TEXT1 from SYSTEM where ART='datenbanktexte'").ExecScalar() as
                                    string;
                                if (string.IsNullOrEmpty(dbFiles))
                                {
                                    dbFiles = sss.Database;
                                }
                                else
                                {
                                    dbFiles = PrepareConnString(dbFiles);
                                }
                            }

                            retryAttemp = 6; // Ok, stop waiting for the database
                        }

                        // This check runs after the counter was set to 6, so a DbException here is
                        // logged and returns false instead of retrying.
                        if (!string.IsNullOrEmpty(dbFiles))
                        {
                            using (SqlBaseEnv env = Env(dbFiles))
                            {
                                string colType =
                                    env.InitCmd("select COLTYPE from syscolumns where TBNAME='TEXTE' and NAME='FILE'")
                                        .ExecScalar() as string;
                                // A null COLTYPE, as when TEXTE.FILE does not exist, also fails
                                // this test and stops the start.
                                if (colType != "LONGBIN")
                                {
                                    sss.Logger.Error(
                                        "Um Dateien in der Datenbank zu speichern, muss die Spalte " +
                                        "FILE in Tabelle TEXTE in der Dokumentdatenbank {dbname} vom Type LONGBIN sein, ist aber vom Typ {existingType}. " +
                                        "evvitra wir beendet.", env.Conn.Database, colType);
                                    return false;
                                }
                            }
                        }
                    }
                    catch (DbException ex)
                    {
                        if (ex.ErrorCode == 9268 && retryAttemp < 5)
                        {
                            sss.Logger.Warning("Warte 10s auf Datenbank {db}.", SqlBaseHelper.FilterConnString(sss.Database));
                            System.Threading.Thread.Sleep(10000);
                            continue;
                        }

                        sss.Logger.Error(ex, "Datenbankausnahme beim Prüfen von Tabelle OCRQUEUE in {db}.",SqlBaseHelper.FilterConnString(sss.Database));
                        return false;
                    }
                    catch (Exception ex)
                    {
                        sss.Logger.Error(ex, "Fehler beim Prüfen von Tabelle OCRQUEUE.");
                        return false;
                    }
                }
            }

            return true;
        }

        internal static void Log(string strMsg)
        {
            // Messages reach every configured service logger; with no services, nothing is logged.
            foreach (ScanServiceSettings scanServiceSettings in Settings.Services)
            {
                scanServiceSettings.Logger.Information(strMsg);
            }
        }

        internal static void LogError(string strMsg)
        {
            foreach (ScanServiceSettings scanServiceSettings in Settings.Services)
            {
                scanServiceSettings.Logger.Error(strMsg);
            }
        }

        internal static bool IsOcrFile(SettingsWithScopedLogger sws, string strSource)
        {
            // The extension keeps its dot and is upper-cased, and the comparison is
            // case-sensitive, so OcrExtensions entries must look like ".PDF"; a file without an
            // extension matches only an empty entry.
            string strExt = Path.GetExtension(strSource).ToUpper();
            string match = sws.Settings.OcrExtensions.Find(delegate(string ext) { return string.Compare(ext, strExt) == 0; });
            return match != null;
        }

        internal static bool IsPdf(string strSource)
        {
            return string.Equals(Path.GetExtension(strSource), ".pdf", StringComparison.CurrentCultureIgnoreCase);
        }

        internal static bool IsTiff(string strSource)
        {
            // Lower-casing makes ".TIF" and ".Tiff" match as well.
            var ext = Path.GetExtension(strSource).ToLower();
            return ext == ".tif" || ext == ".tiff";
        }

        /// <summary>
        /// Returns null when the file may go to OCR, otherwise a German reason text, and reports
        /// the page count through nPages; every non-PDF returns null with one page, or the frame
        /// count for a TIFF.
        /// </summary>
        internal static string SuggestOcr(SettingsWithScopedLogger sws, ScanInput si, string strSource, out int nPages)
        {
            nPages = 0;
            if (!IsPdf(strSource))
            {
                nPages = 1;
                if(IsTiff(strSource))
                {
                    try
                    {
                        // The stream is rewound so the decoder reads the TIFF from its start; if
                        // decoding throws, nPages stays 1 and the error is only logged at debug
                        // level.
                        si.Stream.Position = 0;
                        nPages = TiffFrameCount(si.Stream);
                    }
                    catch (Exception ex)
                    {
                        sws.Logger.Debug(ex, "Fehler beim Lesen der Tiff-Seitenzahl");
                    }
                }

                return null;
            }

            try
            {
                if (PDF.HasText(si.Document))
                {
                    return "Dokument enthält Text";
                }

                // The sequence holds one image count per page: its length gives nPages, and its
                // sum must equal that length unless OcrIgnoreImageCount is set, so pages with 1, 1
                // and 2 images give 4 ≠ 3 and the file is refused.
                IEnumerable<int> pageImagesCount = PDF.PageImagesCount(si.Document);
                nPages = pageImagesCount.Count();
                if (!sws.Settings.OcrIgnoreImageCount)
                {
                    int imgCount = pageImagesCount.Sum();
                    if (imgCount != nPages)
                    {
                        return
                            $"Anzahl der Bilder ({imgCount}) ist ungleich der Seitenzahl ({nPages})";
                    }
                }
            }
            catch (PdfException ex)
            {
                return "PDF-Ausnahme: " + ex.Message;
            }
            catch (Exception ex)
            {
                return "Ausnahme: " + ex.Message;
            }

            // A PDF with no pages has nothing to recognize and is refused even when the image
            // check passes.
            if (nPages == 0)
            {
                return "Dokument enthält keine Seiten";
            }

            return null;
        }

        /// <summary>
        /// Counts the frames with WPF's decoder. A method of its own, so that where WPF is missing
        /// (Mono has no PresentationCore) only this call fails, not the caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int TiffFrameCount(Stream stream)
        {
            var decoder = new System.Windows.Media.Imaging.TiffBitmapDecoder(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.None);
            return decoder.Frames.Count;
        }

        /// <summary>
        /// Returns the path unchanged if it is free; otherwise it tries the original base name with
        /// "_" and an eight-digit counter, so "scan.pdf" becomes "scan_00000001.pdf", then
        /// "scan_00000002.pdf", until a name does not exist.
        /// </summary>
        internal static string GenNewFileName(string strFile)
        {
            string dir = Path.GetDirectoryName(strFile);
            string file = Path.GetFileNameWithoutExtension(strFile);
            string ext = Path.GetExtension(strFile);
            int counter = 0;
            while (File.Exists(strFile))
            {
                counter++;
                // The counter is always appended to the original base name, so suffixes never pile
                // up; counter 123 gives "_00000123".
                strFile = file + counter.ToString("_00000000") + ext;
                strFile = Path.Combine(dir, strFile);
            }

            return strFile;
        }

    }
}
