/*
 * Polls each configured scan service's source directory on a timer and imports the documents found
 * there into the database. Each document is copied to a destination directory, or stored in the
 * database, and gets a HISTORY row plus POSTEINGANG and VORGELEGT rows; it may be queued for OCR,
 * and its source files are then deleted. Three import paths exist: .xst files paired with a data
 * file of the same base name, single files whose AkteNr comes from the file name or the PDF text,
 * and XML files whose XPath values fill configured SQL commands. State is kept per service name in
 * dictionaries that remember pending deletions, failed base names, file states and delayed
 * retries, and each tick runs under a lock. Start creates the timer and Stop disposes it and waits
 * for a running tick to end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using Velvitra.Ralmevo.Data;
using Velvitra.Ext.Data;
using Velvitra.Ext.Utils;
using Serilog;
using Evvitra.Common;
using Velvitra.Evvitra.Properties;
using Serilog.Core;
using Syncfusion.Pdf;
using ExtUtils = Velvitra.Ext.Utils.Utils;

namespace Velvitra.Evvitra
{
    /// <summary>
    /// Reached only through Instance. Every scan runs inside Timer_Callback under _lockTimer, and
    /// all per-service bookkeeping is in the four dictionaries below, keyed by the service's Name.
    /// </summary>
    internal class Evvitra
    {
        /// <summary>
        /// Filled by Instance on first access.
        /// </summary>
        private static Evvitra _instance;

        /// <summary>
        /// Held for the whole of Timer_Callback, so a tick that starts while the previous one is
        /// still scanning waits for it; Stop takes it briefly to wait for a running tick.
        /// </summary>
        private readonly Object _lockTimer = new Object();
        /// <summary>
        /// Guards _mapDelFiles, because TryDelFile adds to a service's list while DelPendingFiles
        /// replaces that list.
        /// </summary>
        private readonly Object _lockDel = new Object();

        /// <summary>
        /// Maps a service name to the full paths whose deletion failed. Both scan methods skip
        /// these paths, and DelPendingFiles retries them. Keys of this and the next three maps
        /// compare with the current culture and ignore case, so names that differ only in case
        /// share one entry.
        /// </summary>
        private readonly Dictionary<String, List<String>> _mapDelFiles = new Dictionary<String, List<String>>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Maps a service name to the base names (no directory, no extension) whose import failed.
        /// A file with such a base name is skipped by both scan methods, and no method in this
        /// class removes an entry.
        /// </summary>
        private readonly Dictionary<String, List<String>> _mapErrorFiles = new Dictionary<String, List<String>>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Maps a service name to a FileState per file path. ScanDirImageOnly asks it before
        /// handling a file, and removes the entry once the file was handled or delayed.
        /// </summary>
        private readonly Dictionary<String, DictionaryNoCase<FileState>> _mapFileState = new Dictionary<String, DictionaryNoCase<FileState>>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Maps a service name to a file path and the time after which that file, found locked, is
        /// tried again; only ScanDirImageOnly reads and writes it.
        /// </summary>
        private readonly Dictionary<String, DictionaryNoCase<DateTime>> _mapDelayFiles = new Dictionary<String, DictionaryNoCase<DateTime>>(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>
        /// Created by Start; disposed and set to null by Stop.
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// Counts ticks toward the next retry of pending deletions.
        /// </summary>
        private Int32 _nDelCounter;

        /// <summary>
        /// Raised from Timer_Callback when a service's source directory cannot be enumerated and
        /// the ExitOnSourceDirError setting is on.
        /// </summary>
        internal event EventHandler StopService;

        private Evvitra()
        {
        }

        /// <summary>
        /// Handles one timer tick by going through Utils.Settings.Services in order and scanning
        /// each source directory. It does this inside _lockTimer, so two ticks never scan at the
        /// same time.
        /// </summary>
        private void Timer_Callback(Object state)
        {
            lock (_lockTimer)
            {
                // Every 500th tick the pending deletions of every service are tried again.
                bool bDelPending = ++_nDelCounter == 500;
                // On a retry tick bDelPending stays true for the whole loop, so every service's
                // pending deletions are retried before its directory is scanned.
                foreach (ScanServiceSettings serv in Utils.Settings.Services)
                {
                    if (bDelPending)
                    {
                        var sws = new SettingsWithScopedLogger(serv, "Timer");

                        // Runs before the scan, so files that can now be deleted leave the pending
                        // list before the filters in ScanDir and ScanDirImageOnly consult it.
                        DelPendingFiles(sws);

                        _nDelCounter = 0;
                    }

                    bool bOk = false;

                    // UseImageOnly selects single-file handling, with or without XML. Otherwise
                    // ScanDir looks for .xst files paired with a data file.
                    if(serv.UseImageOnly)
                        bOk = ScanDirImageOnly(serv);
                    else
                        bOk = ScanDir(serv);

                    // bOk is false only when the directory could not be enumerated. The event is
                    // raised asynchronously through BeginInvoke, once for each failing service in
                    // a tick, and the loop goes on with the remaining services.
                    if(!bOk && Utils.Settings.ExitOnSourceDirError)
                        StopService?.BeginInvoke(this, null, null, null);
                }
            }
        }

        /// <summary>
        /// Gives the database environment for the service's Database setting; callers dispose it
        /// with using.
        /// </summary>
        private static SqlBaseEnv Env(ScanServiceSettings serv)
        {
            if (serv == null)
                throw new ArgumentNullException(nameof(serv));
            return Utils.Env(serv.Database);
        }

        /// <summary>
        /// Pairs each .xst file in the service's source directory with the data file of the same
        /// base name and imports the pair through NewFile. Returns false only when enumeration
        /// throws, which Timer_Callback may turn into a StopService request.
        /// </summary>
        private bool ScanDir(ScanServiceSettings serv)
        {
            IEnumerable<string> files;
            try
            {
                // Only the top directory is read. A missing directory throws
                // DirectoryNotFoundException, which derives from IOException and is caught below.
                files = Directory.EnumerateFiles(serv.SrcDir, "*.*", System.IO.SearchOption.TopDirectoryOnly);
            }
            catch (IOException)
            {
                return false;
            }

            List<String> xmlFiles = new List<string>();
            List<String> otherFiles = new List<string>();

            foreach (var file in files)
            {
                // The extension is lowercased before it is compared with ".xst" and looked up in
                // serv.Extensions, so an entry written as ".PDF" in Extensions does not match.
                var ext = Path.GetExtension(file).ToLower();
                switch (ext)
                {
                    case ".xst":
                        xmlFiles.Add(file);
                        break;
                    default:
                        if(serv.Extensions.IndexOf(ext) >= 0)
                            otherFiles.Add(file);
                        break;
                }
            }

            var delPending = _mapDelFiles.GetValOrDefault(serv.Name);
            var error = _mapErrorFiles.GetValOrDefault(serv.Name);

            foreach (var xmlFile in xmlFiles)
            {
                var strBasename = Path.GetFileNameWithoutExtension(xmlFile);
                // The match ignores case, so Scan1.XST pairs with scan1.pdf. If a.pdf and a.tif
                // both exist, only the first one enumerated is used.
                var otherFile = otherFiles.FirstOrDefault(i => String.Compare(strBasename, Path.GetFileNameWithoutExtension(i), true)==0);
                // The failed-name list is checked against the base name and the pending-deletion
                // list against the data file's full path. An .xst file with no data file is left
                // alone until a data file appears.
                if (!String.IsNullOrEmpty(otherFile) && !error.Exists(i => String.Compare(i, strBasename, true) == 0) && !delPending.Exists(i => String.Compare(i, otherFile, true) == 0))
                {
                    var sws = new SettingsWithScopedLogger(serv);

                    // On failure the base name goes on the error list, and both files stay in the
                    // source directory without being tried again.
                    if (!NewFile(sws, strBasename, Path.GetExtension(otherFile)))
                    {
                        error.Add(strBasename);
                    }

                }
            }
            // Failures of single files do not change the result; only a directory error does.
            return true;
        }

        /// <summary>
        /// Imports single files from the service's source directory. With XmlFileExtension set,
        /// only XML files of that extension are read (NewFileXml); otherwise files with an
        /// extension from serv.Extensions are imported directly (NewFileImageOnly). Files reported
        /// as locked are retried every two minutes through the delay map.
        /// </summary>
        private bool ScanDirImageOnly(ScanServiceSettings serv)
        {
            var delPending = _mapDelFiles.GetValOrDefault(serv.Name);
            var error = _mapErrorFiles.GetValOrDefault(serv.Name);
            var fs = _mapFileState.GetValOrDefault(serv.Name);
            var delay = _mapDelayFiles.GetValOrDefault(serv.Name);

            List<string> newFiles = new List<string>();

            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(serv.SrcDir, "*.*", System.IO.SearchOption.TopDirectoryOnly);
            }
            catch (IOException)
            {
                return false;
            }

            foreach (var file in files)
            {
                var ext = Path.GetExtension(file);

                // A file is a candidate only if it is not waiting for deletion (full path), has
                // not failed before (base name) and has no delayed retry pending (full path).
                if (delPending.FindString(file) < 0 && error.FindString(Path.GetFileNameWithoutExtension(file)) < 0 && !delay.ContainsKey(file))
                {
                    // When an XML extension is set, data files are never picked up on their own;
                    // they are reached through the SrcFile or DestFile value in the XML.
                    if (!String.IsNullOrEmpty(serv.XmlFileExtension))
                    {
                        if (String.Compare(ext, serv.XmlFileExtension, true) == 0)
                            newFiles.Add(file);
                    }
                    else
                    {
                        if (serv.Extensions.FindString(ext) >= 0)
                            newFiles.Add(file);
                    }
                }
            }

            foreach (var newFile in newFiles)
            {
                var ext = Path.GetExtension(newFile);
                var strBasename = Path.GetFileNameWithoutExtension(newFile);

                // The file is handled this tick only when its FileState's NewSize check returns
                // true; otherwise it stays in fs and is checked again on the next tick.
                if (fs.GetValOrDefault(newFile).NewSize(ExtUtils.CombinePath(serv.SrcDir, newFile)))
                {
                    if (String.IsNullOrEmpty(serv.XmlFileExtension))
                    {
                        var sws = new SettingsWithScopedLogger(serv);
                        var enfi = NewFileImageOnly(sws, strBasename, ext);
                        switch (enfi)
                        {
                            // Success drops the FileState entry, so a later file with the same
                            // path starts with a fresh state.
                            case eNewFileError.OK:
                                fs.Remove(newFile);
                                break;
                            case eNewFileError.FileOpen:
                                // A locked file moves from the state map to the delay map and is
                                // tried again two minutes later. Its error entry is not set, so it
                                // stays eligible.
                                delay[newFile] = DateTime.Now + new TimeSpan(0, 2, 0);
                                fs.Remove(newFile);
                                break;
                            // Corrupt PDFs, internal errors, a missing destination directory and a
                            // failed HISTORY insert all lead here. The FileState entry is kept and
                            // the base name is blocked.
                            default:
                                error.Add(strBasename);
                                break;
                        }
                    }
                    else
                    {
                        var sws = new SettingsWithScopedLogger(serv);

                        // XML imports have no delayed retry: any failure blocks the base name.
                        if (!NewFileXml(sws, strBasename, ext))
                        {
                            error.Add(strBasename);
                        }
                        else
                        {
                            fs.Remove(newFile);
                        }
                    }
                }
            }

            // Iterates over a copy, because the loop body removes entries from delay and changes
            // their times.
            foreach (var kv in delay.ToList())
            {
                // Retries whose time has passed call NewFileImageOnly directly, without the
                // NewSize check or the candidate filters above.
                if (kv.Value < DateTime.Now)
                {
                    var newFile = kv.Key;
                    var ext = Path.GetExtension(newFile);
                    var strBasename = Path.GetFileNameWithoutExtension(newFile);

                    var sws = new SettingsWithScopedLogger(serv);

                    var enfi = NewFileImageOnly(sws, strBasename, ext);
                    switch (enfi)
                    {
                        case eNewFileError.OK:
                            delay.Remove(newFile);
                            break;
                        case eNewFileError.FileOpen:
                            // Still locked: the next attempt is moved two minutes on from now, so
                            // a file that stays locked is tried every two minutes.
                            delay[newFile] = DateTime.Now + new TimeSpan(0, 2, 0);
                            break;
                        default:
                            // Any other failure ends the retries and blocks the base name.
                            delay.Remove(newFile);
                            error.Add(strBasename);
                            break;
                    }
                }
            }

            // Only an enumeration error gives false.
            return true;
        }

        /// <summary>
        /// Imports one .xst/data-file pair. It reads the AkteNr text from the .xst file, finds the
        /// destination directory for it, copies the data file (or defers to database storage),
        /// writes the HISTORY row and deletes both source files. Returns false when the number, the
        /// directory or the HISTORY row cannot be obtained.
        /// </summary>
        private bool NewFile(SettingsWithScopedLogger sws, String strBase, String strExtension)
        {
            var bSuccess = true;

            var xstPath = ExtUtils.CombinePath(sws.Settings.SrcDir, strBase + ".xst");
            var scanPath = ExtUtils.CombinePath(sws.Settings.SrcDir, strBase + strExtension);

            string destDir = null;
            String destDirTransformed = null;

            // strError receives the reason when null or an empty string comes back; it is logged
            // below.
            String strAkteNr = AkteNrFromXSD(xstPath, out String strError);

            using (var srcStream = new ScanInput(scanPath))
            {
                if (!String.IsNullOrEmpty(strAkteNr))
                {
                    int nHnr = 0;
                    int nOcrPriority = 0;
                    bool bOcrPending = false;

                    // The text from the .xst file is passed as the AZ with nAkte 0, so GetDestDir
                    // looks it up in akten.az.
                    strError = GetDestDir(sws, 0, strAkteNr, out destDir, out destDirTransformed);
                    if (String.IsNullOrEmpty(strError))
                    {
                        // OCR is wanted only when SuggestOcr returns no reason; it also returns
                        // the queue priority used below.
                        if (Utils.IsOcrFile(sws, scanPath))
                        {
                            var strReason = Utils.SuggestOcr(sws, srcStream, scanPath, out nOcrPriority);
                            if (String.IsNullOrEmpty(strReason))
                            {
                                bOcrPending = true;
                            }
                            else
                            {
                                sws.Logger.Warning("OCR der Datei {src} wird nicht durchgeführt: {reason}.", scanPath, strReason);
                            }
                        }

                        string strDestPath;

                        // In database mode nothing is copied yet, and the DATEI column gets only
                        // the file name.
                        if (sws.Settings.StoreDocumentsInDatabase)
                        {
                            strDestPath = strBase + strExtension;
                        }
                        else
                        {
                            strDestPath = CopyToDest(sws, srcStream, destDir, destDirTransformed);
                        }

                        if (!String.IsNullOrEmpty(strDestPath))
                        {
                            // The .xst text is again passed as strAZ, so InsertFileIntoAkte
                            // resolves the record number through akten.az.
                            strError = InsertFileIntoAkte(sws, strAkteNr, null, null, strBase + strExtension, strDestPath, bOcrPending, out nHnr, out int nAkteNr);
                            if (String.IsNullOrEmpty(strError))
                            {
                                if (sws.Settings.StoreDocumentsInDatabase)
                                {
                                    // The document is stored only after the HISTORY row exists,
                                    // because storage is keyed by the new nHnr.
                                    strDestPath = DatabaseFileStorage.StoreFileInDb(sws, srcStream, nHnr);
                                }

                                // A file that cannot be deleted now is queued in _mapDelFiles and
                                // kept out of later scans until DelPendingFiles removes it.
                                TryDelFile(sws, scanPath);
                                TryDelFile(sws, xstPath);
                                sws.Logger.Information("Eintrag in Aktengeschichte zu Akte {az} für Datei {file} wurde erzeugt.", strAkteNr, strBase + strExtension);

                                if (bOcrPending)
                                {
                                    // Queued only after a successful insert, so the OCR job always
                                    // refers to an existing HISTORY row.
                                    OcrWorkingQueue.Instance.Add(sws, nHnr, nOcrPriority);
                                }
                            }
                            else
                            {
                                sws.Logger.Error("Eintrag in Aktengeschichte zu Akte {az} für Datei {file} konnte nicht erzeugt werden: {error}", strAkteNr, strBase + strExtension, strError);
                                // The input is closed before the copy made from it is deleted.
                                srcStream.Close();
                                // CopyToDest returns the untransformed destination path, so
                                // TransformPath gives back the path that was actually written.
                                DelFile(sws, sws.Settings.TransformPath(strDestPath));
                                bSuccess = false;
                            }
                        }

                    }
                    else
                    {
                        sws.Logger.Error("Zielverzeichnis zu Akte {az} konnte nicht ermittelt werden: {error}", strAkteNr, strError);
                        bSuccess = false;
                    }
                }
                else
                {
                    sws.Logger.Error("Aktennummer konnte nicht aus der Datei {xst} gelesen werden: {error}", xstPath, strError);
                    bSuccess = false;
                }


                return bSuccess;
            }
        }

        /// <summary>
        /// Imports one file without an .xst partner. The AkteNr comes from the first ten characters
        /// of the name or, for PDFs, from a text search. It may convert the PDF to PDF/A, copies or
        /// stores the file, and writes the HISTORY row. The result tells ScanDirImageOnly whether
        /// to accept, delay (FileOpen) or block the file.
        /// </summary>
        private eNewFileError NewFileImageOnly(SettingsWithScopedLogger sws, String strBasename, String strExt)
        {
            var e = eNewFileError.OK;

            var scanPath = ExtUtils.CombinePath(sws.Settings.SrcDir, strBasename + strExt);

            sws.Logger.Information("-------- Bearbeite Datei {file}", scanPath);
            try
            {
                try
                {
                    // Opening for writing with FileShare.None is a probe only: it fails when
                    // another process has the file open or rights are missing, and the empty block
                    // closes the file at once.
                    using (var fsOut = new FileStream(scanPath, FileMode.Open, System.IO.FileAccess.Write, System.IO.FileShare.None))
                    {
                    }
                }
                catch (IOException ioex)
                {
                    sws.Logger.Error(ioex, "Die Datei wird nicht bearbeitet, da sie nicht gelöscht werden kann (geöffnet von anderer Anwendung).");
                    // Both probe failures return FileOpen, which ScanDirImageOnly turns into a
                    // retry two minutes later.
                    return eNewFileError.FileOpen;
                }
                catch (UnauthorizedAccessException uaex)
                {
                    sws.Logger.Error(uaex, "Die Datei wird nicht bearbeitet, da sie nicht gelöscht werden kann (fehlende Zugriffsrechte).");
                    return eNewFileError.FileOpen;
                }

                using (var src = new ScanInput(scanPath))
                {
                    Int32 nAkteNr = 0;
                    Int32 nOcrPriority = 0;
                    {
                        // With IgnoreAkteInFilename set, nAkteNr stays 0 and only the PDF text
                        // search can supply a number.
                        if (!sws.Settings.IgnoreAkteInFilename)
                        {
                            nAkteNr = AkteNrFromString(strBasename);
                        }
                    }

                    string strAz = null;
                    string strAkteNr = null;

                    // A participant code is taken only when the file name carried a number: the
                    // characters after the first ten, kept only if all are numeric and there are
                    // at most ten. Example: "1234567890" followed by "42" gives AkteNr 1234567890
                    // and strAz "42"; "1234567890_brief" gives strAz null.
                    if (nAkteNr != 0)
                    {
                        strAkteNr = nAkteNr.ToString();
                        if (strBasename.Length > 10)
                            strAz = strBasename.Substring(10);

                        if (!String.IsNullOrEmpty(strAz))
                        {
                            for (int i = 0; i < strAz.Length; ++i)
                            {
                                // Char.IsNumber accepts any Unicode numeric character, not only
                                // 0–9.
                                if (!Char.IsNumber(strAz[i]))
                                {
                                    strAz = null;
                                    break;
                                }
                            }
                        }

                        if (strAz?.Length > 10)
                            strAz = null;

                        if (!String.IsNullOrEmpty(strAz))
                        {
                            sws.Logger.Information("Aktennummer {nr} und Beteiliger {bet} wurden im Dateinamen erkannt.", nAkteNr, strAz);
                        }
                        else
                        {
                            sws.Logger.Information("Aktennummer {nr} wurde im Dateinamen erkannt.", nAkteNr);
                        }
                    }

                    bool bOcrPending = false;

                    // The PDF steps (PDF/A level, OCR decision, text search, conversion) run only
                    // when ScanInput exposes a Document; other files go straight to the
                    // destination lookup.
                    if (src.Document != null)
                    {

                        // The level is measured on the original document, before any conversion
                        // below.
                        PDF.ePDFALevel pdfa = PDF.IsPDFA(src.Document);


                        if (Utils.IsOcrFile(sws, scanPath))
                        {
                            var strReason = Utils.SuggestOcr(sws, src, scanPath, out nOcrPriority);
                            if (String.IsNullOrEmpty(strReason))
                            {
                                bOcrPending = true;
                            }
                            else
                            {
                                sws.Logger.Warning("OCR der Datei {src} wird nicht durchgeführt: {reason}.", scanPath, strReason);
                            }
                        }

                        // The text search runs only when the file name gave no number and
                        // SearchAzInPDF is on.
                        if (nAkteNr == 0 && sws.Settings.SearchAzInPDF)
                        {
                            // Rewinds the stream that earlier steps may have read from.
                            src.Stream.Position = 0;

                            var strPdfText = String.Empty;
                            try
                            {
                                strPdfText = PDF.GetText(src.Document);
                            }
                            catch (PdfException ex)
                            {
                                sws.Logger.Error("Text aus dem PDF-Dokument {src} konnte nicht gelesen werden (PDF-Fehler): {msg}", scanPath, ex.Message);
                                // An unreadable PDF returns FileCorrupt, so ScanDirImageOnly
                                // blocks its base name instead of retrying.
                                return eNewFileError.FileCorrupt;
                            }
                            catch (Exception ex)
                            {
                                sws.Logger.Error("Text aus dem PDF-Dokument {src} konnte nicht gelesen werden (interner Fehler): {msg}", scanPath, ex.Message);
                                return eNewFileError.InternalError;
                            }

                            if (!String.IsNullOrEmpty(strPdfText))
                            {
                                IEnumerable<SucheAZResult> res = null;
                                string err = null;
                                using (var env = Utils.Env(sws.Settings.Database))
                                {
                                    // The environment is disposed right after the search; res and
                                    // err are used outside the using block.
                                    res = Akten.Instance.SucheAz(env, strPdfText, out err);
                                }
                                
                                // Only a single hit is used. Several hits are logged as a
                                // comma-separated list of AZ values, and the file goes on without
                                // a number.
                                if(res.Count()>1)
                                {
                                    var azFound = res.Select(found => found.AZ).Aggregate((seq, az2) => seq + ", " + az2);
                                    sws.Logger.Information(Resources.SucheAZMultiple, azFound);
                                }
                                else if (res.Count() == 1)
                                {
                                    var found = res.First();
                                    nAkteNr = found.Nr;
                                    strAkteNr = found.Nr.ToString();
                                    sws.Logger.Information(Resources.SucheAZOne, found.Nr, found.AZ);
                                }
                                else
                                {
                                    sws.Logger.Information(Resources.SucheAZNone, err);
                                }
                            }
                        }

                        sws.Logger.Information("Die Datei hat PDFA-Level {pdfaLevel}.",pdfa);
                        // Conversion happens only for an invalid level with ConvertToPDFA on and
                        // no OCR pending; when OCR is pending the original stays as it is.
                        if (!PDF.ValidPdfaLevel(pdfa) && sws.Settings.ConvertToPDFA && !bOcrPending)
                        {
                            try
                            {
                                // Source length plus 32768 is only the initial capacity; the
                                // MemoryStream grows if the converted PDF is larger.
                                using(var ms = new MemoryStream((Int32)src.Stream.Length+32768))
                                {
                                    if (PDF.ConvertToPDFA(src.Stream, ms, true, out string strLog))
                                    {
                                        sws.Logger.Information("PDF wurde in PDF/A 1B konvertiert. Log: {log}.", strLog);
                                        ms.Position = 0;
                                        // Replaces the input content with the converted PDF, so
                                        // the copy or database storage below uses the PDF/A
                                        // version.
                                        src.CopyFrom(ms);
                                    }
                                    else
                                    {
                                        sws.Logger.Error("PDF konnte nicht in PDF/A 1B konvertiert werden: {log}.", strLog);
                                    }
                                }
                            }
                            catch(Exception ex)
                            {
                                // Conversion errors are logged and processing goes on with the
                                // unconverted file.
                                sws.Logger.Error(ex, "Ausnahme beim Konvertiertieren von {src}.", scanPath);
                            }
                        }

                    }

                    sws.Logger.Information("Ermittele Zielverzeichnis.");
                    // With nAkteNr 0, GetDestDir returns the service's DestDir.
                    String strError = GetDestDir(sws, nAkteNr, "", out String strDest, out String strDestTransformed);
                    if (String.IsNullOrEmpty(strError))
                    {
                        string strDestPath;

                        if (sws.Settings.StoreDocumentsInDatabase)
                        {
                            strDestPath = strBasename + strExt;
                        }
                        else
                        {
                            strDestPath = CopyToDest(sws, src, strDest, strDestTransformed);
                        }

                        if (!String.IsNullOrEmpty(strDestPath))
                        {
                            // The AZ is passed empty and the number as text, so InsertFileIntoAkte
                            // looks the number up directly; strAz becomes the participant code.
                            strError = InsertFileIntoAkte(sws, "", strAkteNr, strAz, strBasename + strExt, strDestPath, bOcrPending, out int nHnr, out int nAkteNr2);
                            if (String.IsNullOrEmpty(strError))
                            {
                                if (sws.Settings.StoreDocumentsInDatabase)
                                {
                                    strDestPath = DatabaseFileStorage.StoreFileInDb(sws, src, nHnr);
                                }

                                TryDelFile(sws, scanPath);

                                // nAkteNr2 is -1 when no akten row matched, and the HISTORY row
                                // then has no NR.
                                if (nAkteNr2 > 0)
                                    sws.Logger.Information("Eintrag {hnr} in Aktengeschichte zu Akte {az} für Datei {file}{ext} wurde erzeugt.", nHnr, strAkteNr, strBasename, strExt);
                                else
                                    sws.Logger.Information("Eintrag {hnr} in Aktengeschichte für Datei {file}{ext} wurde erzeugt.", nHnr, strBasename, strExt);

                                if (bOcrPending)
                                {
                                    OcrWorkingQueue.Instance.Add(sws, nHnr, nOcrPriority);
                                }
                            }
                            else
                            {
                                if (nAkteNr2 > 0)
                                    sws.Logger.Error("Eintrag in Aktengeschichte zu Akte {az} für Datei {file}{ext} konnte nicht erzeugt werden: {error}.", strAkteNr, strBasename, strExt, strError);
                                else
                                    sws.Logger.Error("Eintrag in Aktengeschichte für Datei {file}{ext} konnte nicht erzeugt werden: {error}.", strBasename, strExt, strError);
                                // The copy is removed and NoHistoryEntry blocks the base name; the
                                // source file stays.
                                DelFile(sws, sws.Settings.TransformPath(strDestPath));
                                e = eNewFileError.NoHistoryEntry;
                            }
                        }
                    }
                    else
                    {
                        sws.Logger.Error("Zielverzeichnis für Datei {file}{ext} konnte nicht ermittelt werden: {error}.", strBasename, strExt, strError);
                        e = eNewFileError.NoDestDir;
                    }
                }
            }
            finally
            {
                // Runs on every return path inside the try, including the early FileOpen and PDF
                // error returns.
                sws.Logger.Information("-------- Bearbeiten der Datei {src} wurde beendet.", scanPath);
            }
            return e;
        }

        /// <summary>
        /// Imports one XML file. It evaluates the configured XPath expressions into a
        /// case-insensitive variable map, finds the source file and destination directory from
        /// those values, copies the source and runs the configured SQL commands with the variables
        /// filled in, then deletes the XML and source files. Returns false on any failure, which
        /// blocks the XML file's base name.
        /// </summary>
        private bool NewFileXml(SettingsWithScopedLogger sws, String strBasename, String strExt)
        {

            var strXmlFile = ExtUtils.CombinePath(sws.Settings.SrcDir, strBasename + strExt);
            sws.Logger.Information("-------- Bearbeite Xml-Datei {xmlFile}", strXmlFile);

            var vars = new DictionaryNoCase<Object>();

            try
            {
                var sb = new StringBuilder(512);

                using (var xtr = new XmlTextReader(strXmlFile))
                {
                    // With a null resolver, external DTDs and entities are not fetched while the
                    // file is parsed.
                    xtr.XmlResolver = null;

                    var nsMgr = new XmlNamespaceManager(xtr.NameTable);

                    foreach (var ns in sws.Settings.XmlNamespaces)
                    {
                        // Registering the configured prefixes is needed before prefixed names in
                        // the XPath expressions can be evaluated.
                        nsMgr.AddNamespace(ns.Key, ns.Value);
                    }

                    foreach (var xp in sws.Settings.XPathVars)
                    {
                        // Each expression is bound to this file's namespace manager before
                        // evaluation; the expressions come from the settings and are rebound on
                        // every call.
                        xp.Value.SetContext(nsMgr);
                    }

                    var xpDoc = new XPathDocument(xtr);
                    var nav = xpDoc.CreateNavigator();

                    foreach (var xp in sws.Settings.XPathVars)
                    {
                        var expr = xp.Value;

                        // A null result is logged and that variable stays unset.
                        var val = nav.Evaluate(expr);
                        if (val != null)
                        {
                            switch (expr.ReturnType)
                            {
                                case XPathResultType.Number:
                                    // Numbers are truncated toward zero: 42.9 becomes 42.
                                    vars[xp.Key] = (Int32)(Double)val;
                                    break;
                                case XPathResultType.String:
                                    vars[xp.Key] = (String)val;
                                    break;
                                case XPathResultType.Boolean:
                                    vars[xp.Key] = (Boolean)val;
                                    break;
                                // Node-set results are only logged, not stored, but they still
                                // appear in the debug line below.
                                default:
                                    sws.Logger.Error("XPath-Wert {0} von {1} hat den Typ {2}. Verarbeitet werden könnnen Number/String/Boolean. Bitte korrigieren Sie den XPath-Ausdruck.", val, expr.Expression, expr.ReturnType);
                                    break;
                            }

                            // Collects name="value" pairs for the single debug log entry written
                            // after the reader is closed.
                            sb.Append(xp.Key).Append("=\"").Append(val).Append("\" ");
                        }
                        else
                        {
                            sws.Logger.Error("Es konnte kein Wert für XPath {0} ermittelt werden.", expr.Expression);
                        }

                    }
                }

                sws.Logger.Debug("Variablen aus der XML-Datei: {0}", sb);

            }
            catch (Exception ex)
            {
                // Any read or evaluation error aborts the file before anything is copied.
                sws.Logger.Error(ex, "Die XML-Daten konnten nicht geladen werden.");
                return false;
            }

            // Prozedur anstoßen im SQL-Server anstoßen

            String strSrcFile = null;
            String strDestFile = null;
            String strDestDirTransformed = null;
            String strDestDir = null;
            String strError = null;

            if (vars.TryGetValue("SrcFile", out object varSrcFile))
            {
                strSrcFile = varSrcFile as String;
            }
            if (vars.TryGetValue("DestFile", out object varDestFile))
            {
                strDestFile = varDestFile as String;
            }

            // At least one of SrcFile and DestFile is required. Only the directory of DestFile is
            // used; CopyToDest chooses the file name itself.
            if (String.IsNullOrEmpty(strSrcFile) && String.IsNullOrEmpty(strDestFile))
            {
                sws.Logger.Error("Es wurde weder Quelldatei noch Zieldatei angegeben.");
                return false;
            }

            if (!String.IsNullOrEmpty(strDestFile))
            {
                strDestDir = Path.GetDirectoryName(strDestFile);
                strDestDirTransformed = sws.Settings.TransformPath(strDestDir);
                if (String.IsNullOrEmpty(strSrcFile))
                {
                    // Example: with DestFile "X:\out\a.pdf" and no SrcFile, the source is a.pdf in
                    // the service's SrcDir and the destination directory is X:\out.
                    strSrcFile = ExtUtils.CombinePath(sws.Settings.SrcDir, Path.GetFileName(strDestFile));
                }
            }

            // A missing source returns false before any copy or database work.
            if (!File.Exists(strSrcFile))
            {
                sws.Logger.Error("Die Quelldatei {strSrcFile} wurde nicht gefunden.", strSrcFile);
                return false;
            }

            if (String.IsNullOrEmpty(strDestDir))
            {
                // AkteNr has to be a Number expression to count; a String value or a missing
                // variable gives -1. GetDestDir then finds no akten row for -1, resets to 0 and
                // returns the default DestDir.
                vars.TryGetValue("AkteNr", out object varAkteNr);
                var nAkteNr = (varAkteNr as Int32?) ?? -1;
                strError = GetDestDir(sws, nAkteNr, "", out strDestDir, out strDestDirTransformed);
                if (String.IsNullOrEmpty(strError))
                {
                    sws.Logger.Debug("Das Zielverzeichnis für Akte {0} ist {1}", nAkteNr, strDestDir);
                }
                else
                {
                    sws.Logger.Error("Das Zielverzeichnis für Akte {0} konnte nicht ermittelt werden: {1}", nAkteNr, strError);
                }
            }

            if (String.IsNullOrEmpty(strError))
            {
                using (var srcStream = new ScanInput(strSrcFile))
                {
                    // KeepFilenames controls whether the source name is kept or a ScanNNNNNNNN
                    // name is generated.
                    string strDestPath = CopyToDest(sws, srcStream, strDestDir, strDestDirTransformed);
                    if (!String.IsNullOrEmpty(strDestPath))
                    {
                        // The variables are overwritten with the real source path and the
                        // untransformed destination path before the SQL text is built.
                        vars["SrcFile"] = strSrcFile;
                        vars["DestFile"] = strDestPath;

                        try
                        {
                            using (var env = Env(sws.Settings))
                            {
                                foreach (var sql in sws.Settings.SqlCommands)
                                {
                                    // For each command in order, the variables are replaced first.
                                    // If CmdParser finds a NextIndex request, the value from
                                    // env.NextIndex is then put into the text.
                                    var parsed = CmdParser.ReplaceVars(vars, sql);
                                    CmdParser.FindNextIndex(parsed, out String nri, out String ni);
                                    if (!String.IsNullOrEmpty(nri))
                                    {
                                        var ni2 = env.NextIndex(nri, ni);
                                        sws.Logger.Debug("NextIndex({0}, {1}) ist {2}", nri, ni, ni2);
                                        parsed = CmdParser.ReplaceNextIndex(parsed, ni2);
                                    }
                                    // Commands run as plain text, so parameters left from an
                                    // earlier command are cleared.
                                    env.Cmd.Parameters.Clear();
                                    env.Cmd.CommandText = parsed;
                                    var nUpdates = env.ExecNonQuery();
                                    sws.Logger.Debug("SQL-Befehl \"{0}\" wurde erfolgreich ausgeführt. Die Änderungen betreffen {1} Zeile(n)", env.Cmd.CommandText, nUpdates);
                                }
                                // A single commit after all commands; an exception before it leads
                                // to the catch below.
                                env.Commit();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Nothing was committed: the copy goes, the XML and source files stay.
                            sws.Logger.Error(ex, "Die SQL-Befehle zu {xmlFile} konnten nicht ausgeführt werden.", strXmlFile);
                            DelFile(sws, sws.Settings.TransformPath(strDestPath));
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }

                    // Source files are deleted only after the SQL commands were committed; files
                    // that cannot be deleted are queued.
                    TryDelFile(sws, strXmlFile);
                    TryDelFile(sws, strSrcFile);
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes a file. If that fails, the path is remembered in the service's pending list for
        /// DelPendingFiles, and a path already in the list is not added again.
        /// </summary>
        private void TryDelFile(SettingsWithScopedLogger sws, String strFile)
        {
            if (!DelFile(sws, strFile))
            {
                lock (_lockDel)
                {
                    var delPending = _mapDelFiles.GetValOrDefault(sws.Settings.Name);

                    if (delPending.FindString(strFile) < 0)
                        delPending.Add(strFile);
                }
            }
        }

        /// <summary>
        /// Uses the service's KeepFilenames setting.
        /// </summary>
        private String CopyToDest(SettingsWithScopedLogger sws, ScanInput si, String strDest, String strDestTransformed)
        {
            return CopyToDest(sws, si, strDest, strDestTransformed, sws.Settings.KeepFilenames);
        }

        /// <summary>
        /// Copies the input into the destination directory and returns the untransformed
        /// destination path, or null on failure. strDestTransformed is the path used for
        /// file-system access; strDest is the path returned and written to the database. The
        /// directory is created when it is missing.
        /// </summary>
        private String CopyToDest(SettingsWithScopedLogger sws, ScanInput si, String strDest, String strDestTransformed, Boolean bKeepFilename)
        {
            var strDestExt = Path.GetExtension(si.FileName);
            var strDestBase = Path.GetFileNameWithoutExtension(si.FileName);

            String strDestPath = null;

            String strFullPath = null;

            if (!Directory.Exists(strDestTransformed))
            {
                sws.Logger.Information("Erzeuge Zielverzeichnis {destDir}.", strDestTransformed);

                try
                {
                    Directory.CreateDirectory(strDestTransformed);
                }
                catch (Exception ex)
                {
                    sws.Logger.Error(ex, "Das Zielverzeichnis {destDir} konnte nicht angelegt werden. {src} wurde nicht kopiert.", strDestTransformed, si.FileName);
                    return null;
                }
            }

            Int32 nFileNum = 0;
            if (bKeepFilename)
            {
                // Keeping names: on a clash a counter suffix is added until the name is free.
                // Example: report.pdf exists, so report_00000001.pdf is tried, then
                // report_00000002.pdf.
                strFullPath = ExtUtils.CombinePath(strDestTransformed, Path.GetFileName(si.FileName));
                strDestPath = ExtUtils.CombinePath(strDest, Path.GetFileName(si.FileName));

                while (File.Exists(strFullPath))
                {
                    ++nFileNum;
                    var strNewFilename = strDestBase + nFileNum.ToString("_00000000") + strDestExt;
                    strFullPath = ExtUtils.CombinePath(strDestTransformed, strNewFilename);
                    strDestPath = ExtUtils.CombinePath(strDest, strNewFilename);
                }
            }
            else
            {
                nFileNum = GetScanCounter(sws);

                try
                {
                    // Takes the highest number among files named Scan plus eight characters.
                    // "Scan" is cut off, leading zeros are trimmed, and names that do not parse,
                    // or give 0, are dropped. Example: Scan00000007.pdf and Scan00000012.tif give
                    // 12; an empty directory gives 0.
                    var max = Directory.EnumerateFiles(strDestTransformed, "Scan????????.*", System.IO.SearchOption.TopDirectoryOnly)
                    .Select(f => (!Int32.TryParse(Path.GetFileNameWithoutExtension(f).Substring(4).TrimStart('0'), out nFileNum)) ? -1 : nFileNum)
                    .Where(n => n > 0)
                    .OrderByDescending(n => n)
                    .FirstOrDefault();

                    // Example: a maximum of 12 with a .pdf input gives Scan00000013.pdf; an empty
                    // directory gives Scan00000001.pdf.
                    var strNewFilename = "Scan" + (max + 1).ToString("00000000") + strDestExt;
                    strFullPath = ExtUtils.CombinePath(strDestTransformed, strNewFilename);
                    strDestPath = ExtUtils.CombinePath(strDest, strNewFilename);
                }
                catch (IOException)
                {
                    // Erster Scan oder Zugriffsfehler.
                }
            }

            sws.Logger.Information("Kopiere Datei {src} nach {dest}.", si.FileName, strFullPath);
            try
            {
                // Checked again just before saving, in case a file with the chosen name appeared
                // after the loop above.
                if (bKeepFilename && File.Exists(strFullPath))
                {
                    sws.Logger.Error("Datei {src} konnte nicht kopiert werden, da die Zieldatei {dest} bereits existiert.", si.FileName, strFullPath);
                }
                else
                {
                    si.SaveTo(strFullPath);
                    if (!bKeepFilename)
                    {
                        // The scan counter is written only after the file has been saved.
                        SetScanCounter(sws, nFileNum);
                    }
                    sws.Logger.Information("Datei {src} wurde nach {dest} kopiert.", si.FileName, strFullPath);
                }
            }
            catch (Exception ex)
            {
                sws.Logger.Error(ex, "Datei {src} konnte nicht nach {dest} kopiert werden.", si.FileName, strFullPath);
                return null;
            }
            return strDestPath;
        }

        /// <summary>
        /// Reads the scan counter from the SYSTEM row with ART 'EvviTra'. It returns 1 when the row
        /// or its text is missing or on database errors, and 0 when the text is not a number,
        /// because TryParse sets 0 on failure.
        /// </summary>
        private Int32 GetScanCounter(SettingsWithScopedLogger sws)
        {
            Int32 nScanCounter = 1;

            try
            {
                using (var env = Env(sws.Settings))
                {
                    if (env.InitCmd("select TEXT1 from SYSTEM where ART='EvviTra'").ExecScalar() is String str && !String.IsNullOrEmpty(str))
                    {
                        Int32.TryParse(str, out nScanCounter);
                    }
                }
            }
            catch (System.Data.Common.DbException ex)
            {
                sws.Logger.Error(ex, "Datenbankausnahme beim Lesen des Scan-Zählers in {db}.", SqlBaseHelper.FilterConnString(sws.Settings.Database));
            }
            catch (Exception ex)
            {
                sws.Logger.Error(ex, "Fehler beim Lesen des Scan-Zählers.");
            }
            return nScanCounter;
        }

        /// <summary>
        /// Writes the scan counter. It updates the existing SYSTEM row or inserts one, and commits.
        /// Errors are only logged, so a copy that was already saved still counts as successful.
        /// </summary>
        private void SetScanCounter(SettingsWithScopedLogger sws, Int32 nCounter)
        {
            try
            {
                using (var env = Env(sws.Settings))
                {
                    // Counts rows with a non-null TEXT1; a row whose TEXT1 is null leads to an
                    // insert.
                    if (env.InitCmd("select count(TEXT1) from SYSTEM where ART='EvviTra'").ExecInt().Value > 0)
                    {
                        env.InitCmd("update SYSTEM set TEXT1=:1 where ART='EvviTra'", env.CCmdArg(nCounter)).ExecNonQuery();
                    }
                    else
                    {
                        env.InitCmd("insert into SYSTEM (ART, TEXT1) values ('EvviTra', :1)", env.CCmdArg(nCounter)).ExecNonQuery();
                    }
                    env.Commit();
                }
            }
            catch (System.Data.Common.DbException ex)
            {
                sws.Logger.Error(ex, "Datenbankausnahme beim Schreiben des Scan-Zählers in {db}.", SqlBaseHelper.FilterConnString(sws.Settings.Database));
            }
            catch (Exception ex)
            {
                sws.Logger.Error(ex, "Fehler beim Schreiben des Scan-Zählers.");
            }
        }

        /// <summary>
        /// Resolves the record number, builds the entry text and info, picks the date, and writes
        /// the HISTORY row through the second overload. It returns null or an empty string on
        /// success and otherwise the error message; nAkteNr stays -1 when no akten row matched.
        /// </summary>
        internal static string InsertFileIntoAkte(SettingsWithScopedLogger sws, String strAZ, String strAkte, String strBeteiligter, String strSrcFile, String strDestFile, Boolean bOcrPending, out Int32 nHnr, out Int32 nAkteNr)
        {
            nAkteNr = -1;
            nHnr = -1;

            var sIn = ExtUtils.CombinePath(sws.Settings.SrcDir, strSrcFile);
            var sExt = Path.GetExtension(strSrcFile);
            DateTime dtUse;
            // Picks the date written to HDAT, MODIFIED and ERSTELLUNGSDATUM. The file dates are
            // read from the source in SrcDir, and useDateEarliest takes the older of the creation
            // and last write times. Any other option gives DateTime.MinValue.
            switch (sws.Settings.UseFileDate)
            {
                case ScanServiceSettings.UseDateOption.useDateImport: dtUse = DateTime.Now; break;
                case ScanServiceSettings.UseDateOption.useDateCreated: dtUse = File.GetCreationTime(sIn); break;
                case ScanServiceSettings.UseDateOption.useDateLastModifed: dtUse = File.GetLastWriteTime(sIn); break;
                case ScanServiceSettings.UseDateOption.useDateEarliest:
                    {
                        var dtMax = File.GetLastWriteTime(sIn);
                        var dtTmp = File.GetCreationTime(sIn);
                        if (dtTmp < dtMax)
                            dtMax = dtTmp;
                        dtUse = dtMax;

                        break;
                    }

                default: dtUse = DateTime.MinValue; break;
            }

            try
            {
                using (var env = Env(sws.Settings))
                {
                    // A null or non-numeric strAkte parses as 0, so only strAZ is used then.
                    int.TryParse(strAkte, out int nAkteParam);
                    if (nAkteParam != 0)
                    {
                        // GetValueOrDefault keeps -1 when the number is not found.
                        nAkteNr = env.InitCmd("select nr from akten where nr=:1", env.CCmdArg(nAkteParam)).ExecInt().GetValueOrDefault(nAkteNr);
                    }
                    else if (!String.IsNullOrEmpty(strAZ))
                    {
                        nAkteNr = env.InitCmd("select nr from akten where az=:1", env.CCmdArg(strAZ)).ExecInt().GetValueOrDefault(nAkteNr);
                    }


                    String beteiligterText = null;
                    if (!String.IsNullOrEmpty(strBeteiligter))
                    {
                        // The participant code is looked up in betins.kz; when its text is found
                        // it replaces EntryText in the entry text.
                        beteiligterText = env.InitCmd("select text from betins where kz=:1", env.CCmdArg(strBeteiligter)).ExecScalar() as string;
                    }

                    var strText = String.IsNullOrEmpty(beteiligterText) ? sws.Settings.EntryText : "Schriftsatz von " + beteiligterText;

                    if (bOcrPending)
                        strText += " (OCR ausstehend)";

                    String strInfo = null;
                    // Info is set only for extensions listed in ExtsWithInfo. With
                    // CutNumbersFromInfo and a resolved number it is the base name without the
                    // leading ten characters, for example "1234567890Brief" becomes "Brief"; a
                    // leading participant code is removed as well. Otherwise it is the full file
                    // name.
                    if (sws.Settings.ExtsWithInfo.FindString(sExt) >= 0)
                    {
                        if (sws.Settings.CutNumbersFromInfo && nAkteNr != -1)
                        {
                            strInfo = Path.GetFileNameWithoutExtension(strSrcFile);
                            // The prefix is cut only when the name starts with strAkte and is
                            // longer than twelve characters; otherwise the whole base name is
                            // kept.
                            if (strAkte != null && strInfo.IndexOf(strAkte) == 0 && strInfo.Length > 12)
                            {
                                strInfo = strInfo.Substring(10);
                                if (!String.IsNullOrEmpty(beteiligterText) && strBeteiligter.Length < strInfo.Length && strInfo.IndexOf(strBeteiligter) == 0)
                                {
                                    strInfo = strInfo.Substring(strBeteiligter.Length);
                                }
                            }
                        }
                        else
                        {
                            strInfo = strSrcFile;
                        }
                    }
                    // The second overload commits its own steps; this commit ends the transaction
                    // opened by the lookups above.
                    var strError = InsertFileIntoAkte(sws, env, nAkteNr, strText, dtUse, strDestFile, strInfo, bOcrPending, out nHnr);
                    env.Commit();

                    return strError;
                }
            }
            catch (System.Data.Common.DbException ex)
            {
                return SqlBaseHelper.FilterExMsg(ex);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Writes the HISTORY row with a new HNR from env.NextIndex, then the POSTEINGANG and
        /// VORGELEGT rows. It returns null on success and the error message otherwise. Each step is
        /// committed on its own and a new transaction is begun after it.
        /// </summary>
        internal static string InsertFileIntoAkte(SettingsWithScopedLogger sws, SqlBaseEnv env, Int32 nAkteNr, String strHArt, DateTime dtDestFile, String strDestFile, String strFileInfo, Boolean bOcrPending, out Int32 nHnr)
        {
            nHnr = -1;
            try
            {
                // Up to 11 attempts. Only a DbException with ErrorCode 805 is retried; any other
                // error, or the eleventh failure, is thrown to the catch below.
                for (int i = 0; i < 11; ++i)
                {
                    try
                    {
                        nHnr = env.NextIndex("HISTORY", "HNR");
                        env.Commit().BeginTransaction();
                        break;
                    }
                    catch(System.Data.Common.DbException ex)
                    {
                        if ((i == 10) || ex.ErrorCode != 805)
                            throw;
                    }
                }

                for (int i = 0; i < 11; ++i)
                {
                    try
                    {
                        var cmd = "insert into HISTORY (HNR, HDAT, MODIFIED, ERSTELLUNGSDATUM, HART, DATEI, NR, HTEXT, BENUTZER) values(:1, :2, :3, :4, :5, :6, :7, :8, 'aS')";

                        // In database mode the extra DATABASE column is set to 1.
                        if (sws.Settings.StoreDocumentsInDatabase)
                        {
                            cmd = "insert into HISTORY (HNR, HDAT, MODIFIED, ERSTELLUNGSDATUM, HART, DATEI, NR, HTEXT, BENUTZER, DATABASE) values(:1, :2, :3, :4, :5, :6, :7, :8, 'aS', 1)";
                        }

                        // HDAT, MODIFIED and ERSTELLUNGSDATUM all receive the same date. NR is
                        // written as NULL when no record number was resolved (-1).
                        env.InitCmd(cmd,
                            env.CCmdArg(nHnr),
                            env.CCmdArg(dtDestFile),
                            env.CCmdArg(dtDestFile),
                            env.CCmdArg(dtDestFile),
                            env.CCmdArg(strHArt),
                            env.CCmdArg(strDestFile),
                            nAkteNr != -1 ? env.CCmdArg(nAkteNr) : env.CCmdArgNull(System.Data.DbType.Int32),
                            env.CCmdArg(strFileInfo))
                        .ExecNonQuery();
                        env.Commit().BeginTransaction();
                        break;
                    }
                    catch (System.Data.Common.DbException ex)
                    {
                        if ((i == 10) || ex.ErrorCode != 805)
                            throw;
                    }
                }

                // Runs only after the HISTORY row was committed, since both target rows refer to
                // its HNR.
                InsertIntoVorgelegtPosteingang(sws, env, nAkteNr, nHnr);

                env.Commit().BeginTransaction();
            }
            catch(System.Data.Common.DbException ex)
            {
                return SqlBaseHelper.FilterExMsg(ex);
            }
            catch(Exception ex)
            {
                return ex.Message;
            }

            return null;
        }


        /// <summary>
        /// Adds a POSTEINGANG row when there is no positive record number or the Inbox setting is
        /// on, and always a VORGELEGT row addressed to AssignTo. Each insert is committed on its
        /// own.
        /// </summary>
        internal static void InsertIntoVorgelegtPosteingang(SettingsWithScopedLogger sws, SqlBaseEnv env, Int32 nAkteNr, Int32 nHnr)
        {
            if (nAkteNr <= 0 || sws.Settings.Inbox)
            {
                env.InitCmd("insert into POSTEINGANG (HNR, VERSENDUNGSART) values(:1, 'evvitra')", env.CCmdArg(nHnr)).ExecNonQuery();
                env.Commit().BeginTransaction();
            }

            // A missing AssignTo is written as an empty string.
            var strAssignee = sws.Settings.AssignTo ?? String.Empty;

            env.InitCmd("insert into VORGELEGT (KZ, HNR, VON, AN, GELESEN) values (1, :1, 'aS', :2, 0)", env.CCmdArg(nHnr), env.CCmdArg(strAssignee)).ExecNonQuery();
            env.Commit().BeginTransaction();

        }

        /// <summary>
        /// Opens a database environment and delegates to the overload below. Database and other
        /// exceptions are returned as message text; null or an empty string means success.
        /// </summary>
        public static String GetDestDir(SettingsWithScopedLogger sws, Int32 nAkte, String strAZ, out String strDest, out String strDestTransformed)
        {
            strDest = String.Empty;
            strDestTransformed = String.Empty;

            try
            {
                using (var env = Env(sws.Settings))
                {
                    return GetDestDir(sws, env, nAkte, strAZ, out strDest, out strDestTransformed);
                }
            }
            catch (System.Data.Common.DbException ex)
            {
                return SqlBaseHelper.FilterExMsg(ex);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Determines the destination directory for a record number or AZ. It returns null on
        /// success and fills strDest and strDestTransformed. With neither a number nor an AZ, or
        /// with no usable directory from the database, the service's DestDir is used.
        /// </summary>
        public static string GetDestDir(SettingsWithScopedLogger sws, SqlBaseEnv env, Int32 nAkte, String strAZ, out string strDest, out string strDestTransformed)
        {
            strDest = null;
            strDestTransformed = null;

            if (nAkte == 0 && String.IsNullOrEmpty(strAZ))
            {
                strDest = sws.Settings.DestDir;
                strDestTransformed = sws.Settings.TransformPath(strDest);
                return null;
            }

            var bUseFolder = false;
            String dstDir = null;

            try
            {
                if (nAkte != 0)
                {
                    // A number with no akten row is treated as 0, so an AZ passed with it can
                    // still be used, and otherwise the default applies.
                    var nFound = env.InitCmd("select count(nr) from akten where nr=:1", env.CCmdArg(nAkte)).ExecInt();
                    if (nFound.Value == 0)
                    {
                        nAkte = 0;
                    }
                }

                if (nAkte == 0 && !String.IsNullOrEmpty(strAZ))
                {
                    int? iVal = env.InitCmd("select nr from akten where az=:1", env.CCmdArg(strAZ)).ExecInt();
                    if (iVal.HasValue)
                    {
                        nAkte = iVal.Value;
                    }
                }

                if (nAkte != 0)
                {
                    var strLocation = sws.Settings.Location;
                    if (String.IsNullOrEmpty(sws.Settings.Location))
                    {
                        // Without a configured Location, the BEZEICHNUNG of the first STANDORTE
                        // row returned is used.
                        strLocation = env.InitCmd("select BEZEICHNUNG from STANDORTE").ExecScalar() as String;
                    }

                    env.InitCmd("select akte, aktenordner from STANDORTE where BEZEICHNUNG=:1", env.CCmdArg(strLocation));
                    var res = env.ExecVector();
                    // When akte is 1 for this location, aktenordner is the root below which a
                    // folder per record number is made. Otherwise the standard folder comes from
                    // PFADE for the record's SB employee at this location.
                    bUseFolder = ((res[0] as Int16?) ?? (Int16)0) == 1;
                    dstDir = res[1] as String;

                    if (!bUseFolder)
                    {
                        dstDir = env.InitCmd("select p.STANDARDORDNER from AKTEN a, PFADE p, MITARBEITER m where a.NR=:1 and a.SB=m.KUERZEL and p.MNR=m.NR and p.STANDORT=:2", env.CCmdArg(nAkte), env.CCmdArg(strLocation)).ExecScalar() as String;
                    }
                }
            }
            catch (System.Data.Common.DbException ex)
            {
                return SqlBaseHelper.FilterExMsg(ex);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            // A record without a directory in the database falls back to DestDir, in the same way
            // as a request without a number.
            if (String.IsNullOrEmpty(dstDir))
            {
                strDest = sws.Settings.DestDir;
                strDestTransformed = sws.Settings.TransformPath(strDest);
                return null;
            }

            strDest = dstDir;
            if (bUseFolder)
            {
                var strNr = nAkte.ToString();
                // With JahresOrdner on, the first four digits of the number form an extra level.
                // Example: record 1234567890 under root R gives R\1234\1234567890.
                if (sws.Settings.JahresOrdner)
                {
                    strDest = ExtUtils.CombinePath(strDest, strNr.Substring(0, 4));
                }
                strDest = ExtUtils.CombinePath(strDest, strNr);
            }

            strDestTransformed = sws.Settings.TransformPath(strDest);

            return null;
        }

        /// <summary>
        /// Returns the number formed by the first ten characters of the base name, or 0 if the name
        /// is shorter or any of those characters is not a digit. Example: "0000012345scan" gives
        /// 12345.
        /// </summary>
        private Int32 AkteNrFromString(String strBasename)
        {
            Int32 nAkteNr = 0;
            if (strBasename.Length >= 10)
            {
                for (int i = 0; i < 10; ++i)
                {
                    if (!char.IsDigit(strBasename, i))
                        return 0;
                }

                // Ten digits above Int32.MaxValue make TryParse fail, and the result is 0.
                Int32.TryParse(strBasename.Substring(0, 10), out nAkteNr);
            }

            return nAkteNr;

        }

        /// <summary>
        /// Reads the .xst file as ASCII text and returns the text between the first and last double
        /// quote on the first line containing MetaDataValue that has two quotes. It returns null
        /// with an error text when no such line is found or the file cannot be read.
        /// </summary>
        private string AkteNrFromXSD(String strFile, out String strError)
        {
            String strAkteNr = null;
            strError = null;

            try
            {
                // FileShare.None makes the read fail while another process has the file open; that
                // lands in the catch below.
                using (var fs = new FileStream(strFile, FileMode.Open, FileAccess.Read, FileShare.None))
                using (var sr = new StreamReader(fs, Encoding.ASCII))
                {
                    for (String strLine; (strLine = sr.ReadLine()) != null;)
                    {
                        if (strLine.IndexOf("MetaDataValue") != -1)
                        {
                            // Everything between the outermost quotes is taken, so a line with
                            // several quoted values yields the span from the first to the last
                            // quote.
                            var nFirst = strLine.IndexOf('"');
                            var nLast = strLine.LastIndexOf('"');
                            if (nLast > nFirst)
                            {
                                strAkteNr = strLine.Substring(nFirst + 1, nLast - nFirst - 1);
                                break;
                            }
                        }
                    }
                }

                if (String.IsNullOrEmpty(strAkteNr))
                {
                    strError = "Formatfehler";
                }

            }
            catch (Exception ex)
            {
                strError = "Fehler beim Zugriff auf Datei " + strFile + ": " + ex.Message;
                return null;
            }

            return strAkteNr;
        }

        /// <summary>
        /// Tries to delete each pending path of the service again and keeps only the paths that
        /// still fail. A deleted path leaves the list, so the scans see the file again if it still
        /// exists.
        /// </summary>
        private void DelPendingFiles(SettingsWithScopedLogger sws)
        {
            lock (_lockDel)
            {
                var delPending = _mapDelFiles.GetValOrDefault(sws.Settings.Name);
                List<String> delNotDeleted = new List<String>();

                foreach (var file in delPending)
                {
                    if (!DelFile(sws, file))
                        delNotDeleted.Add(file);
                }

                _mapDelFiles[sws.Settings.Name] = delNotDeleted;
            }
        }

        /// <summary>
        /// Returns true when the file is gone or File.Delete raised no error, and false after
        /// logging any other exception.
        /// </summary>
        private Boolean DelFile(SettingsWithScopedLogger sws, String strFile)
        {
            try
            {
                File.Delete(strFile);
                sws.Logger.Information("{0} wurde gelöscht.", strFile);
            }
            catch (FileNotFoundException)
            {
                return true;
            }
            catch (Exception ex)
            {
                sws.Logger.Error(ex, "{0} konnte nicht gelöscht werden.", strFile);
                return false;
            }
            return true;
        }

        internal void Start()
        {
            // The first tick comes after 10 ms, the next ones every SleepTime milliseconds.
            _timer = new Timer(this.Timer_Callback, null, TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(Utils.Settings.SleepTime));
        }

        internal void Stop()
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;

                // Taking and releasing the lock waits for a tick that is already running; ticks
                // that have not started find no work for Stop to wait on.
                lock (_lockTimer)
                {
                }
            }
        }

        /// <summary>
        /// Created on the first access.
        /// </summary>
        internal static Evvitra Instance => _instance ?? (_instance = new Evvitra());
    }
}
