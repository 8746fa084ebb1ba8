/*
 * DESC     : Singleton-Klasse für die Abarbeitung für die OCR-Warteschlange
 */
using Velvitra.Ralmevo.Data;
using Velvitra.Ext.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Velvitra.Evvitra
{
    /// <summary>
    /// Singleton that polls the OCRQUEUE table for each configured service, runs the external OCR
    /// executable on each queued file and writes the result back to HISTORY, to the file system or
    /// to the document database. Add feeds the queue, Start launches the polling loop, and ShutDown
    /// stops both the loop and any OCR process still running.
    /// </summary>
    class OcrWorkingQueue
    {
        public static OcrWorkingQueue Instance { get; } = new OcrWorkingQueue();

        /// <summary>
        /// Pause between two Worker passes; the wait ends early when ShutDown cancels _tokenSource.
        /// </summary>
        private readonly TimeSpan _tsPollInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Cancelled once by ShutDown and never recreated. Worker checks it between services and
        /// between items, and the polling loop waits on its handle. After ShutDown, a later Start
        /// schedules a task with an already cancelled token, so no pass runs.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        /// <summary>
        /// The OCR process currently running, or null. DoOcr sets it and clears it, and ShutDown
        /// reads it, possibly from another thread, so it can kill the process.
        /// </summary>
        private Process _processOcr;

        // Versuche
        private static readonly int[] _tries = { 0, 1, 2 };
        /// <summary>
        /// Worker runs OCR only when VERSUCHE is in this set. Because counts of 3 or more are
        /// handled first, the set {0,1,2} covers every non-negative count below _nMaxTries. The
        /// later "Versuche &lt; _nMaxTries" branch is therefore reached only by negative counts.
        /// </summary>
        private static readonly HashSet<int> _setTries = new HashSet<int>(_tries);
        /// <summary>
        /// Each failed OCR run raises VERSUCHE by one, so an entry gets OCR at counts 0, 1 and 2.
        /// At count 3, the next pass deletes the entry and marks its HISTORY row.
        /// </summary>
        private const int _nMaxTries = 3; // Max Anzahl Versuche

        #region Public Methods
        private OcrWorkingQueue()
        {
        }

        /// <summary>
        /// Returns at once; the passes run on a background task until ShutDown or until an
        /// exception escapes Worker.
        /// </summary>
        public void Start()
        {
            // LongRunning suits Worker, which blocks on the database and for minutes on the OCR
            // process.
            StartNew(Worker, _tsPollInterval, _tokenSource.Token, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Queues one HISTORY entry for OCR. VERSUCHE and NOTIZ are not supplied here; Worker reads
        /// a null VERSUCHE as 0. Failures are only logged, so the caller cannot tell whether the
        /// row was stored.
        /// </summary>
        public void Add(SettingsWithScopedLogger sws, int nHnr, int nPages)
        {
            try
            {
                using (var v = Utils.Env(sws.Settings.Database))
                {
                    // SETTING is later matched against settings.Name, so only the service with
                    // this name processes the row. LOGSCOPE becomes the log scope for that row's
                    // messages in Worker.
                    v.InitCmd("insert into OCRQUEUE (HNR, ERSTELLT, SEITEN, SETTING, LOGSCOPE) values (:1, :2, :3, :4, :5)",
                        v.CCmdArg(nHnr), v.CCmdArg(DateTime.Now), v.CCmdArg(nPages), v.CCmdArg(sws.Settings.Name), v.CCmdArg(sws.Scope)).
                        ExecNonQuery();
                    // Commits the insert so that Worker's later query on its own environment can
                    // see the row.
                    v.Commit();
                    sws.Logger.Information("HNR {Hnr} wurde zur OCR-Warteschlange hinzugefügt.", nHnr);
                }
            }
            catch (DbException ex)
            {
                sws.Logger.Error(ex, "Datenbankfehler beim Hinzufügen von HNR {Hnr}  zur OCR-Warteschlange.", nHnr);
            }
            catch (Exception ex)
            {
                sws.Logger.Error(ex, "Fehler beim Hinzufügen von HNR {Hnr} zur OCR-Warteschlange.", nHnr);
            }
        }

        /// <summary>
        /// Cancels first, so Worker stops after its current item and the poll wait wakes up. Then
        /// it kills a running OCR process, which ends DoOcr's blocking wait.
        /// </summary>
        public void ShutDown()
        {
            _tokenSource.Cancel();
            if (_processOcr != null)
            {
                try
                {
                    // The wait after Kill makes sure the process has ended before it is disposed.
                    // Any failure here is only logged.
                    if (!_processOcr.HasExited)
                    {
                        _processOcr.Kill();
                        _processOcr.WaitForExit();
                    }
                    _processOcr.Dispose();
                    _processOcr = null;
                }
                catch (Exception ex)
                {
                    Utils.LogError("OcrQueue Shutdown" + ex.Message);
                }
            }
        }
        #endregion


        #region Private Methods
        /// <summary>
        /// One pass over all services. For each service it first removes queue rows whose HISTORY
        /// row is gone, whatever their SETTING. It then handles this service's rows one by one: a
        /// missing file, reaching the try limit, an OCR run, or a count bump. An exception ends
        /// only the current service's pass; the other services still run.
        /// </summary>
        private void Worker()
        {
            foreach (ScanServiceSettings settings in Utils.Settings.Services)
            {
                // After ShutDown the remaining services start no OCR run.
                if (_tokenSource.IsCancellationRequested)
                {
                    break;
                }
                // Pass-level logger; each queue item gets its own logger (slog) with the scope
                // stored in its row.
                SettingsWithScopedLogger sws = new(settings, nameof(Worker));
                sws.Logger.Verbose("Starte Worker mit Task-ID {0}", Task.CurrentId);
                try
                {
                    // HNRs are collected into lists first, so each reader is closed before v's
                    // command is re-initialised by the statements that follow.
                    var liHnrCanBeExecuted = new LinkedList<int>();
                    using (var v = Utils.Env(settings.Database))
                    {
                        var liHnr = new LinkedList<int>();
                        using (var r = v.InitCmd("select HNR from OCRQUEUE").ExecReader())
                        {
                            while (r.Read())
                            {
                                liHnr.AddLast(r.GetInt32(0));
                            }
                        }
                        // First != null means the queue is not empty.
                        if (liHnr.First != null)
                        {
                            // HNR die nicht mehr in HISTORY vorkommen, werden aus Queue gelöscht
                            LinkedList<int> liHnrToDelete = new LinkedList<int>();
                            // The command is prepared once with a placeholder argument; the loop
                            // only swaps the parameter value through v[0].
                            v.InitCmd("select count(*) from HISTORY where HNR=:1", v.CCmdArg(0));
                            foreach (int hnr1 in liHnr)
                            {
                                v[0].Value = hnr1;
                                // A null result counts as 0, so the HNR is treated as missing from
                                // HISTORY.
                                int nCount = v.ExecInt() ?? 0;
                                if (nCount == 0) // Eintrag gibt es nicht mehr
                                {
                                    liHnrToDelete.AddLast(hnr1);
                                }
                            }
                            if (liHnrToDelete.First != null)
                            {
                                // Same pattern: one prepared delete, executed once per orphaned
                                // HNR.
                                v.InitCmd("delete from OCRQUEUE where HNR=:1", v.CCmdArg(0));
                                foreach (int hnr1 in liHnrToDelete)
                                {
                                    v[0].Value = hnr1;
                                    v.ExecNonQuery();
                                }
                                // The pattern used throughout: each change is committed at once
                                // and a new transaction is opened. Earlier steps therefore stay
                                // stored even if a later step throws.
                                v.Commit().BeginTransaction();
                            }
                        }

                        // The join skips rows without a HISTORY entry, and the SETTING filter
                        // keeps other services' rows for their own pass.
                        using (var r = v.InitCmd("select o.HNR from OCRQUEUE o, HISTORY h where o.SETTING=:1 and o.HNR=h.HNR",
                                v.CCmdArg(settings.Name)).ExecReader())
                        {
                            while (r.Read())
                            {
                                liHnrCanBeExecuted.AddLast((int)r[0]);
                            }
                        }
                        foreach (int hnr in liHnrCanBeExecuted)
                        {
                            // Re-reads each row, because state can change between items. Indices 0
                            // to 6 below follow this select list.
                            object[] arObj =
                                v.InitCmd("select o.ERSTELLT, o.SEITEN, o.VERSUCHE, o.NOTIZ, o.SETTING, o.LOGSCOPE, h.DATEI " +
                                    "from OCRQUEUE o, HISTORY h where o.HNR=:1 and o.HNR=h.HNR",
                                v.CCmdArg(hnr)).ExecVector();

                            // Erstellt and Seiten are cast directly. The text columns use "as", so
                            // a database null becomes a C# null. A null VERSUCHE becomes 0.
                            var qItem = new QueueItem
                            {
                                Hnr = hnr,
                                Erstellt = (DateTime)arObj[0],
                                Seiten = (int)arObj[1],
                                Versuche = (arObj[2] as int?) ?? 0,
                                Notiz = arObj[3] as string,
                                Setting = arObj[4] as string,
                                LogScope = arObj[5] as string,
                                Datei = arObj[6] as string,
                            };
                            // Computes PhysDatei, the path that is checked, OCR'd and moved below,
                            // while Datei stays the stored name.
                            qItem.InitPhysDatei();

                            SettingsWithScopedLogger slog = new(settings, qItem.LogScope);
                            // If the file is missing but its directory exists, the entry is
                            // dropped. If the directory itself is missing, nothing changes: the
                            // entry stays and is checked again next pass without counting a try.
                            if (!File.Exists(qItem.PhysDatei))
                            {
                                if (Directory.Exists(Path.GetDirectoryName(qItem.PhysDatei)))
                                {
                                    v.InitCmd("delete from OCRQUEUE where HNR=:1", v.CCmdArg(qItem.Hnr)).ExecNonQuery();
                                    v.Commit().BeginTransaction();
                                    slog.Logger.Warning("OCR für HNR {hnr} wird nicht durchgeführt, da die Datei {file} nicht gefunden wurde.",
                                        qItem.Hnr, qItem.PhysDatei);
                                }
                            }
                            else if (qItem.Versuche >= _nMaxTries)
                            {
                                // Try limit reached: the queue row goes first, then HART is
                                // rewritten when it still carries the pending suffix.
                                v.InitCmd("delete from OCRQUEUE where HNR=:1", v.CCmdArg(qItem.Hnr)).ExecNonQuery();
                                v.Commit().BeginTransaction();
                                string strHart = v.InitCmd("select HART from HISTORY where HNR=:1", v.CCmdArg(qItem.Hnr)).ExecScalar() as string;
                                // For example, HART "X (OCR ausstehend)" becomes "X (OCR: zu viele
                                // Versuche)". HTEXT is set to the last error, or to null when no
                                // note was stored.
                                if (strHart.EndsWith(" (OCR ausstehend)"))
                                {
                                    strHart = strHart.Substring(0, strHart.Length - " (OCR ausstehend)".Length);
                                    string strHText = null;
                                    if (!string.IsNullOrEmpty(qItem.Notiz))
                                    {
                                        strHText = "Letzter Fehler: " + qItem.Notiz;
                                        // "Letzter Fehler: " is 16 characters, so a 300-character
                                        // note keeps its first 237 characters, giving 253 in
                                        // total.
                                        if (strHText.Length > 253)
                                        {
                                            strHText = strHText.Substring(0, 253);
                                        }
                                    }
                                    slog.Logger.Debug("update HISTORY set HART='{strHart}{OcrMaxHArt}', HTEXT='{HText}' where HNR={Hnr}",
                                        strHart, " (OCR: zu viele Versuche)", strHText, qItem.Hnr);
                                    // Tausch OCR ausstehend -> OCR-fehlgeschlagen (nicht mehr Nachrichten str, wg statform)
                                    v.InitCmd("update HISTORY set HART=:1, HTEXT=:2 where HNR=:3",
                                        v.CCmdArg(strHart + " (OCR: zu viele Versuche)"), v.CCmdArg(strHText), v.CCmdArg(qItem.Hnr)).
                                        ExecNonQuery();
                                    v.Commit().BeginTransaction();
                                }
                                slog.Logger.Warning("OCR von Datei {file} mit HNR {hnr} wird nicht durchgeführt. Max. Anzahl der Versuche erreicht. Letzter Fehler: {error}",
                                    qItem.PhysDatei, qItem.Hnr, qItem.Notiz);
                            }
                            else if (_setTries.Contains(qItem.Versuche))
                            {
                                // First, second or third try.
                                slog.Logger.Information("Beginne OCR von Datei {file} mit {pages} Seiten und HNR {hnr}", qItem.PhysDatei, qItem.Seiten, qItem.Hnr);
                                // Blocks until the OCR process ends or times out. On success it
                                // returns the output lines; on failure it returns null and sets
                                // error.
                                string[] arOutput = DoOcr(slog, qItem.Hnr, qItem.PhysDatei, qItem.Seiten, out string error);
                                // Success is decided by the error text alone, not by the returned
                                // array.
                                if (string.IsNullOrEmpty(error))
                                {
                                    // Queue-Eintrag und OCR-Ausstehend-Schlusszeichen aus History löschen
                                    slog.Logger.Debug("delete from OCRQUEUE where HNR={hnr}", qItem.Hnr);
                                    // The queue row is removed before the HISTORY and file steps.
                                    // An exception in those steps therefore ends in the catch
                                    // below without a retry of this HNR.
                                    v.InitCmd("delete from OCRQUEUE where HNR=:1", v.CCmdArg(qItem.Hnr)).ExecNonQuery();
                                    v.Commit().BeginTransaction();

                                    // Daten aus HISTORY Eintrag für späteren History-Eintrag retten + Abschlussstring (" (OCR ausstehend)") entfernen
                                    object[] objHistoryProps = v.InitCmd("select HART, NR, HDAT from HISTORY where HNR=:1", v.CCmdArg(qItem.Hnr)).
                                        ExecVector();
                                    string strHart = null;
                                    int? nAkte = null;
                                    DateTime dtHistory = DateTime.MinValue;
                                    // When the HISTORY row cannot be read, the defaults stay in
                                    // place. A null HDAT falls back to the current time.
                                    if (objHistoryProps != null && objHistoryProps.Length == 3)
                                    {
                                        strHart = objHistoryProps[0] as string;
                                        nAkte = objHistoryProps[1] as int?;
                                        dtHistory = (objHistoryProps[2] as DateTime?) ?? DateTime.Now;
                                    }
                                    // A non-PDF source is renamed to .pdf before the result is
                                    // stored. InsertOcrResultOneDoc then saves the OCR output over
                                    // the updated PhysDatei.
                                    if (!Utils.IsPdf(qItem.Datei))
                                    {   // Datei ist keine PDF, daher Umbenennung in PDF
                                        string strNewFile = Path.ChangeExtension(qItem.PhysDatei, ".pdf");
                                        strNewFile = Utils.GenNewFileName(strNewFile);
                                        File.Move(qItem.PhysDatei, strNewFile);
                                        qItem.PhysDatei = strNewFile;
                                        // Datei keeps its stored directory and takes only the new
                                        // file name; for example, "in\scan.tif" becomes
                                        // "in\scan.pdf" or a name derived from it.
                                        qItem.Datei = Path.Combine(Path.GetDirectoryName(qItem.Datei), Path.GetFileName(strNewFile));

                                        slog.Logger.Debug("update HISTORY set DATEI='{Datei}' where HNR={Hnr}", qItem.Datei, qItem.Hnr);
                                        // In database mode DATEI holds just the file name, and the
                                        // renamed file's bytes are stored again. In file mode
                                        // DATEI holds the directory-qualified Datei.
                                        if (qItem.ScanSettings.StoreDocumentsInDatabase)
                                        {
                                            v.InitCmd("update HISTORY set DATEI=:1 where HNR=:2",
                                                v.CCmdArg(Path.GetFileName(strNewFile)), v.CCmdArg(qItem.Hnr)).ExecNonQuery();
                                            v.Commit().BeginTransaction();
                                            // Datei-BLOB wieder in die Datenbank speichern
                                            byte[] arBytes = File.ReadAllBytes(qItem.PhysDatei);
                                            DatabaseFileStorage.StoreFileInDb(slog, Path.GetFileName(strNewFile), arBytes, qItem.Hnr);
                                        }
                                        else
                                        {
                                            v.InitCmd("update HISTORY set DATEI=:1 where HNR=:2",
                                                v.CCmdArg(qItem.Datei), v.CCmdArg(qItem.Hnr)).ExecNonQuery();
                                            v.Commit().BeginTransaction();
                                        }
                                    }

                                    // The OCR result is merged only while HART still ends with the
                                    // pending suffix; otherwise only the success message below is
                                    // logged.
                                    if (strHart.EndsWith(" (OCR ausstehend)"))
                                    {
                                        strHart = strHart.Substring(0, strHart.Length - " (OCR ausstehend)".Length);
                                        // Each line the OCR process wrote to stdout names one
                                        // result file. More than one line means the document was
                                        // split into several files.
                                        if (arOutput.Length == 0)
                                        {
                                            slog.Logger.Error("Interner Fehler: OCR-Dateiname wurde nicht zurückgegeben.");
                                        }
                                        else if (arOutput.Length == 1)
                                        {
                                            // The ScanInput is disposed after
                                            // InsertOcrResultOneDoc has saved its content.
                                            using (ScanInput si = new ScanInput(arOutput[0]))
                                            {
                                                InsertOcrResultOneDoc(slog, v, qItem, strHart, dtHistory, nAkte, si);
                                            }
                                        }
                                        else
                                        {   // Datei in mehrere Dateien aufgeteilt
                                            slog.Logger.Information("Datei {0} wurde in {1} Dateien aufgeteilt.", qItem.PhysDatei, arOutput.Length);
                                            InsertOCrResultMultipleDocs(slog, v, qItem, arOutput, strHart, dtHistory, nAkte);
                                        }
                                    }
                                    slog.Logger.Information("OCR für Datei {0} mit HNR {1} erfolgreich beendet.", qItem.PhysDatei, qItem.Hnr);
                                }
                                else
                                {
                                    // A failed run raises the count and stores the error, cut to
                                    // 254 characters. For example, a third failure writes VERSUCHE
                                    // 3, and the next pass then deletes the entry as too many
                                    // tries.
                                    slog.Logger.Debug("update OCRQUEUE set VERSUCHE={versuche}, NOTIZ='{error}' where HNR={Hnr}",
                                        qItem.Versuche + 1, error, qItem.Hnr);
                                    v.InitCmd("update OCRQUEUE set VERSUCHE=:1, NOTIZ=:2 where HNR=:3",
                                        v.CCmdArg(qItem.Versuche + 1), v.CCmdArg(error.Substring(0, Math.Min(error.Length, 254))), v.CCmdArg(qItem.Hnr)).
                                        ExecNonQuery();
                                    v.Commit().BeginTransaction();
                                    slog.Logger.Error("Fehler bei OCR von Datei {0} mit HNR {1}: {2}", qItem.PhysDatei, qItem.Hnr, error);
                                }
                            }
                            else if (qItem.Versuche < _nMaxTries)
                            {
                                // nächster Versuch
                                slog.Logger.Debug("update OCRQUEUE set VERSUCHE={versuche} where HNR={Hnr}", qItem.Versuche + 1, qItem.Hnr);
                                // Reached only with a negative count, which moves up by one per
                                // pass, for example from -2 to -1 to 0, before OCR starts.
                                v.InitCmd("update OCRQUEUE set VERSUCHE=:1 where HNR=:2", v.CCmdArg(qItem.Versuche + 1), v.CCmdArg(qItem.Hnr)).
                                    ExecNonQuery();
                                v.Commit().BeginTransaction();
                            }

                            // Cancellation is checked only after an item is complete, so a running
                            // item is always finished.
                            if (_tokenSource.IsCancellationRequested)
                            {
                                break;
                            }
                        }
                    }
                }
                catch (DbException ex)
                {
                    // The rest of this service's items wait for the next pass.
                    sws.Logger.Error(ex, "Datenbankausnahme beim OCR.");
                }
                catch (Exception ex)
                {
                    // The connection string is filtered before it is logged.
                    sws.Logger.Error(ex, "Ausnahme beim OCR in Datenbank {db}.", SqlBaseHelper.FilterConnString(settings.Database));
                }
                sws.Logger.Verbose("Beende Worker mit Task-ID {0}", Task.CurrentId);
            }
        }

        // Erstellt einen oder mehrere Einträge in der History für von OCR aufgeteilten Datei
        private static void InsertOCrResultMultipleDocs(SettingsWithScopedLogger sws, SqlBaseEnv v, QueueItem qItem,
            string[] arFiles, string strHart, DateTime dtHistory, int? nAkte)
        {
            // Part 0 takes over the existing HISTORY row; every further part becomes a new entry.
            // The search condition does not change inside the loop, so either every part is
            // searched for a case reference (AZ) or none is.
            bool bStoreDocs = sws.Settings.StoreDocumentsInDatabase;
            IEnumerable<SucheAZResult> enumFound = null;
            string strLi = null;
            for (int n = 0; n < arFiles.Length; n++)
            {
                string strFile = arFiles[n];
                using (ScanInput si = new ScanInput(strFile))
                {
                    SucheAZResult found = null;
                    // A search happens only when the entry has no case number (NR null or 0) and
                    // SearchAzInPDF is enabled. A search is counted as a match only when exactly
                    // one case is found.
                    if (nAkte.GetValueOrDefault() == 0 && sws.Settings.SearchAzInPDF)
                    {
                        string strDocText = global::Evvitra.Common.PDF.GetText(si.Document);
                        enumFound = Akten.Instance.SucheAz(v, strDocText, out strLi);
                        if (enumFound != null && enumFound.Count() == 1)
                        {   // AZ nur bei einem Fund eindeutig, nur dann einen Orig.-Αktenordner anvisieren (ansonsten Posteingang)
                            found = enumFound.First();
                        }
                    }
                    if (!bStoreDocs)
                    {
                        if (enumFound != null && enumFound.Count() == 1)
                        {   // AZ gefunden, daher in Aktenordner verschieben und Kopie in Posteingang, falls OCR ändert
                            found = enumFound.First();
                            // The part moves into that case's folder; bNewFile is true for every
                            // part after the first, so those parts get new entries.
                            MoveFileToAktenDir(sws, v, qItem, found, strHart, dtHistory, strFile, n != 0);
                        }
                        else
                        {
                            // With no unique hit, the part gets a name derived from the original
                            // plus "_seite" and its page number, and is copied over any existing
                            // file there. The temporary output is then deleted.
                            string strNewName = CreateNewFileNameWithPages(sws, strFile, qItem.Datei, out string strNewPhysFileName);
                            File.Copy(strFile, strNewPhysFileName, true);
                            File.Delete(strFile);

                            if (enumFound != null && enumFound.Count() > 1)
                            {
                                // Joins the AZ values as "A, B, C". Because Count() > 1, Aggregate
                                // never sees an empty sequence.
                                var strAllFound = enumFound.Select((liFound) => liFound.AZ).Aggregate((seq, az2) => seq + ", " + az2);
                                sws.Logger.Information(Properties.Resources.SucheAZMultiple, strAllFound);
                            }
                            else
                            {
                                // strLi is the text returned by SucheAz, or null when no search
                                // ran.
                                sws.Logger.Information(Properties.Resources.SucheAZNone, strLi);
                            }

                            // erster Eintrag wird History-Eintrag, Rest wird neuer Eingang
                            if (n == 0)
                            {   // erste Datei
                                // DATEI gets the new directory-qualified name; HTEXT gets only its
                                // file name.
                                v.InitCmd("update HISTORY set HART=:1, DATEI=:2, HTEXT=:3 where HNR=:4", v.CCmdArg(strHart),
                                    v.CCmdArg(strNewName), v.CCmdArg(Path.GetFileName(strNewName)), v.CCmdArg(qItem.Hnr)).ExecNonQuery();
                            }
                            else
                            {   // alle weiteren Dateien
                                // -1 is passed as the case number; the new HNR is not needed in
                                // file mode.
                                Evvitra.InsertFileIntoAkte(sws, v, -1, strHart, dtHistory, strNewName, Path.GetFileName(strNewName), false, out _);
                                sws.Logger.Information("Eintrag für Datei {file} wurde hinzugefügt.", strNewPhysFileName);
                            }
                        }
                    }
                    else
                    {   // DB-Speicherung
                        // alle weiteren Dateien in DB, erste Datei in alten History-Eintrag + DB
                        string strNewName = CreateNewFileNameWithPages(sws, strFile, qItem.Datei, out _);
                        // In database mode DATEI stores the bare file name.
                        string strNewNameNoPath = Path.GetFileName(strNewName);

                        if (n == 0)
                        {
                            v.InitCmd("update HISTORY set HART=:1, DATEI=:2, HTEXT=:3 where HNR=:4",
                                v.CCmdArg(strHart), v.CCmdArg(strNewNameNoPath), v.CCmdArg(Path.GetFileName(strNewName)), v.CCmdArg(qItem.Hnr)).
                                ExecNonQuery();
                            // The first part replaces the original entry's stored file, read from
                            // the temporary output path.
                            DatabaseFileStorage.UpdateFileInDb(sws.Settings.DocumentDatabase, qItem.Hnr, strFile);
                        }
                        else
                        {
                            // The HNR of the new entry keys the stored file bytes.
                            Evvitra.InsertFileIntoAkte(sws, v, -1, strHart, dtHistory, strNewNameNoPath, Path.GetFileName(strNewNameNoPath), false, out var nNewHnr);
                            byte[] arBytes = File.ReadAllBytes(strFile);
                            DatabaseFileStorage.StoreFileInDb(sws, strNewNameNoPath, arBytes, nNewHnr);

                            sws.Logger.Information("Eintrag für Datei {file} wurde hinzugefügt.", strNewNameNoPath);
                        }
                    }
                }
            }
        }

        // Führt einen Datei-Eintrag mit History-Eintrag und Queue-Eintrag zusammen und verschiebt ggf. nach OCR-Prüfung in Aktenordner
        private static void InsertOcrResultOneDoc(SettingsWithScopedLogger sws, SqlBaseEnv v, QueueItem qItem,
            string strHart, DateTime dtHistory, int? nAkte, ScanInput si)
        {
            // First stores the OCR result: in file mode over PhysDatei, in database mode as a
            // replacement of the stored file. Every path then removes the pending suffix from
            // HART, except a unique hit in file mode, where MoveFileToAktenDir writes HART itself.
            IEnumerable<SucheAZResult> enumFound = null;
            string strLi = null;
            if (!sws.Settings.StoreDocumentsInDatabase)
            {   // Speicherung als Datei
                // The temporary name is kept first because SaveTo is given another path, and the
                // temporary file is deleted afterwards.
                string strTempFile = si.FileName;
                si.SaveTo(qItem.PhysDatei);
                File.Delete(strTempFile);
            }
            else
            {   // Ersetzen des Datei-BLOBs in der Datenbank
                File.Delete(si.FileName);
                // The new content comes from si.Stream; the temporary file has already been
                // deleted on the line before.
                DatabaseFileStorage.UpdateFileInDb(sws.Settings.DocumentDatabase, qItem.Hnr, si.Stream);
            }

            // Same search rule as for split documents: only without a case number and with
            // SearchAzInPDF enabled.
            if (nAkte.GetValueOrDefault() == 0 && sws.Settings.SearchAzInPDF)
            {
                string strDocText = global::Evvitra.Common.PDF.GetText(si.Document);
                enumFound = Akten.Instance.SucheAz(v, strDocText, out strLi);
                if (enumFound != null && enumFound.Count() == 1)
                {   // AZ nur bei einem Fund eindeutig, nur dann einen Orig.-Αktenordner anvisieren (ansonsten Posteingang)
                    SucheAZResult found = enumFound.First();
                    sws.Logger.Information(Properties.Resources.SucheAZOne, found.Nr, found.AZ);

                    // In database mode a single hit moves nothing; only the pending suffix goes.
                    if (!sws.Settings.StoreDocumentsInDatabase)
                    {   // Speicherung nach OCR in Aktenordner nur bei Dateispeicherung
                        // MoveFileToAktenDir writes HART, NR and DATEI itself, so this method
                        // returns without a HART update of its own.
                        MoveFileToAktenDir(sws, v, qItem, found, strHart, dtHistory, null, false);
                        return;
                    }
                    // In database mode a unique hit only logs the match; NR stays unchanged.
                    v.InitCmd("update HISTORY set HART=:1 where HNR=:2", v.CCmdArg(strHart), v.CCmdArg(qItem.Hnr)).ExecNonQuery();
                    v.Commit().BeginTransaction();
                }
                else
                {
                    if (enumFound != null && enumFound.Count() > 1)
                    {
                        var strAllFound = enumFound.Select((found) => found.AZ).Aggregate((seq, az2) => seq + ", " + az2);
                        sws.Logger.Information(Properties.Resources.SucheAZMultiple, strAllFound);
                    }
                    else
                    {
                        sws.Logger.Information(Properties.Resources.SucheAZNone, strLi);
                    }
                    v.InitCmd("update HISTORY set HART=:1 where HNR=:2", v.CCmdArg(strHart), v.CCmdArg(qItem.Hnr)).ExecNonQuery();
                    v.Commit().BeginTransaction();
                    return;
                }
            }
            else
            {   // keine AZ-Suche
                // Without a search only the suffix is removed; the entry keeps its folder and case
                // number.
                v.InitCmd("update HISTORY set HART=:1 where HNR=:2", v.CCmdArg(strHart), v.CCmdArg(qItem.Hnr)).ExecNonQuery();
                v.Commit().BeginTransaction();
            }
        }

        // aus der von der OCR-Software erstelleten Datei wird der von der Anwendung zu verwendende Dateiname abgeleitet
        // die %P-Transformation findet hier Anwendung (Seitenzahl)
        private static string CreateNewFileNameWithPages(SettingsWithScopedLogger sws,
            string strOcrOutputFile, string strOrigFile, out string strNewPhysFileName)
        {
            // For example, original "in\brief.pdf" and OCR output "C:\Temp\tmp1_seite004.pdf" give
            // "in\brief_seite004.pdf". That name then passes through Utils.GenNewFileName, and
            // TransformPath yields the physical path. An output name without "_seite" gives
            // "in\brief_seite.pdf".
            string strDir = Path.GetDirectoryName(strOrigFile);
            string strFilenameNoExt = Path.GetFileNameWithoutExtension(strOrigFile);
            string strExt = Path.GetExtension(strOrigFile);

            string strPageNumber = GetPagenumberFromFilename(strOcrOutputFile);
            string strNewName = Path.Combine(strDir, strFilenameNoExt + "_seite" + strPageNumber + strExt);
            strNewName = Utils.GenNewFileName(strNewName);
            strNewPhysFileName = sws.Settings.TransformPath(strNewName);
            return strNewName;
        }

        // Datei in Werteflow-Zielordner verschieben
        private static void MoveFileToAktenDir(SettingsWithScopedLogger sws, SqlBaseEnv v, QueueItem qItem,
            SucheAZResult found, string strHart, DateTime dtHistory, string strOneFileOfMultiple, bool bNewFile)
        {
            // Uses the stored directory of Datei for the "already in place" comparison below.
            string strSrcDirNoFile = Path.GetDirectoryName(qItem.Datei);
            sws.Logger.Information("Aktennummer {nr} und Aktenzeichen {az} wurden in {file} nach dem OCR gefunden",
                found.Nr, found.AZ, qItem.Datei);

            string strDestDir = Evvitra.GetDestDir(sws, v, found.Nr, null, out string strDestDirNoFile, out string strDestDirPhysFull);
            if (string.IsNullOrEmpty(strDestDir))
            {   // Prüfung Aktenzielverzeichnis (Setting DestDir)
                // Without a target directory nothing is copied, and HART and NR stay unchanged.
                if (!CreateDestDir(sws, qItem, strDestDirPhysFull))
                {
                    // Ziel konnte nicht erstellt werden
                    return;
                }

                string strNewName;
                string strNewPhysName;
                if (!string.IsNullOrEmpty(strOneFileOfMultiple))
                {   // alle Dateien nach uebergebenem Dateinamen verschieben
                    // A part of a split document is named after the original file, but inside the
                    // case directory.
                    strNewName = CreateNewFileNameWithPages(sws, strOneFileOfMultiple,
                        Path.Combine(strDestDirNoFile, Path.GetFileName(qItem.Datei)), out strNewPhysName);
                    // With overwrite false, the copy throws if the target exists; the exception
                    // travels up to Worker's catch.
                    File.Copy(strOneFileOfMultiple, strNewPhysName, false);
                    File.Delete(strOneFileOfMultiple);
                    // File.Delete does not throw for a file that is already gone, so later parts
                    // can repeat this delete.
                    File.Delete(qItem.PhysDatei); // alte Orig.-Datei loeschen
                    sws.Logger.Information("Datei {fileSrc} wurde nach {fileDest} kopiert", strOneFileOfMultiple, strNewPhysName);
                }
                else
                {
                    // A single document already in its case folder is not moved; its entry takes
                    // the case and loses the pending suffix.
                    if (!bNewFile && string.Compare(strDestDirNoFile, strSrcDirNoFile, true) == 0)
                    {   // bereits im Zielverzeichnis
                        // The directories are compared case-insensitively.
                        v.InitCmd("update HISTORY set HART=:1, NR=:2 where HNR=:3", v.CCmdArg(strHart),
                            v.CCmdArg(found.Nr), v.CCmdArg(qItem.Hnr)).ExecNonQuery();
                        Evvitra.InsertIntoVorgelegtPosteingang(sws, v, found.Nr, qItem.Hnr);
                        return;
                    }

                    // The original file name is kept in the target directory; strNewName is the
                    // directory-qualified form stored in DATEI.
                    strNewPhysName = Path.Combine(strDestDirPhysFull, Path.GetFileName(qItem.Datei));
                    strNewPhysName = Utils.GenNewFileName(strNewPhysName);
                    strNewName = Path.Combine(strDestDirNoFile, Path.GetFileName(strNewPhysName));

                    // Copy, then delete. On failure the source stays where it was.
                    File.Copy(qItem.PhysDatei, strNewPhysName, false);
                    File.Delete(qItem.PhysDatei); // alte Orig.-Datei loeschen
                    sws.Logger.Information("Datei {copySource} wurde nach {copyDest} kopiert", qItem.PhysDatei, strNewPhysName);
                }

                // A further part of a split document gets a new HISTORY entry in the case;
                // otherwise the existing row takes the case number and the new path.
                if (bNewFile)
                {
                    Evvitra.InsertFileIntoAkte(sws, v, found.Nr, strHart, dtHistory, strNewName, 
                        Path.GetFileName(strNewName), false, out _);
                }
                else
                {
                    v.InitCmd("update HISTORY set HART=:1, NR=:2, DATEI=:3 where HNR=:4", v.CCmdArg(strHart),
                        v.CCmdArg(found.Nr), v.CCmdArg(strNewName), v.CCmdArg(qItem.Hnr)).ExecNonQuery();
                    Evvitra.InsertIntoVorgelegtPosteingang(sws, v, found.Nr, qItem.Hnr);
                }
            }
            else
            {
                // Without a target directory the file stays where it is, but the entry still gets
                // the case number and loses the pending suffix.
                sws.Logger.Warning("Das Zielverzeichnis für die Datei {file} konnte nicht ermittelt werden: {error}", qItem.PhysDatei, strDestDir);
                // keine Umsortierung möglich, daher nur Eingangsordner aktivieren
                v.InitCmd("update HISTORY set HART=:1, NR=:2 where HNR=:3", v.CCmdArg(strHart),
                    v.CCmdArg(found.Nr), v.CCmdArg(qItem.Hnr)).ExecNonQuery();
                Evvitra.InsertIntoVorgelegtPosteingang(sws, v, found.Nr, qItem.Hnr);
            }
        }

        /// <summary>
        /// Returns true when the directory exists or was created. On a creation error it logs the
        /// error and returns false.
        /// </summary>
        private static bool CreateDestDir(SettingsWithScopedLogger sws, QueueItem qItem, string strDest)
        {
            if (Directory.Exists(strDest))
            {
                return true;
            }

            sws.Logger.Information("Erzeuge Zielverzeichnis {dest}.", strDest);
            try
            {
                Directory.CreateDirectory(strDest);
            }
            catch (Exception ex)
            {
                sws.Logger.Error(ex, "Das Zielverzeichnis {dest} konnte nicht angelegt werden. {file} wurde nicht kopiert.", strDest, qItem.PhysDatei);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The last occurrence wins: "x_seite2_seite010.pdf" gives "010". A name without the tag
        /// gives an empty string.
        /// </summary>
        private static string GetPagenumberFromFilename(string strFilename)
        {
            // erwartetes Dateiformat: <Name>_seiteNNN.<Ext>, z. B. scan_seite004.pdf
            const string strTag = "_seite";
            string strFile = Path.GetFileNameWithoutExtension(strFilename);
            int n = strFile.LastIndexOf(strTag);
            return n < 0 ? string.Empty : strFile.Substring(n + strTag.Length);
        }

        // Liefert im Erfolgsfall das Array mit erzeugten Ergebnisdateien, im Fehlerfall wird ein string zurückgeliefert
        private string[] DoOcr(SettingsWithScopedLogger sws, int nHnr, string strSource, int nPages, out string strError)
        {
            strError = null;
            string strTarget = null;
            int exitcode = -1;
            DateTime dtStartTime = DateTime.Now;

            try
            {
                // Args GallaLor: <filename_in> <filename_out> -l <lang> {-a <accuracy>}

                try
                {
                    // GetTempFileName creates an empty file and throws IOException when no free
                    // name is left. That is logged here and rethrown, and the outer catch turns it
                    // into strError.
                    strTarget = Path.GetTempFileName(); // für OCR-Ausgabe muss die Datei im Tempordner erzeugt werden (UAC !!)
                }
                catch (IOException ex)
                {
                    sws.Logger.Error(ex, "Es konnte keine temporäre Datei erstellt werden. Bitte löschen Sie alle nicht benötigten Dateien aus {tempDir}", Path.GetTempPath());
                    throw;
                }

                var sbArgs = new StringBuilder(512);
                // Both paths are quoted so that spaces in them survive argument parsing.
                sbArgs.Append('"').Append(strSource).Append("\" \"").Append(strTarget).Append("\"");

                // Each optional switch is added only when its setting differs from 0 or false;
                // with no options set, the line is just the quoted paths plus "-l <language>".
                sbArgs.Append(" -l ").Append(sws.Settings.OcrLanguage);
                if (sws.Settings.OcrSplitOnEmptyWhitePages != 0)
                {
                    sbArgs.Append(" -s ").Append(sws.Settings.OcrSplitOnEmptyWhitePages);
                }
                if (sws.Settings.OcrSplitOnEmptyBlackPages != 0)
                {
                    sbArgs.Append(" -b ").Append(sws.Settings.OcrSplitOnEmptyBlackPages);
                }
                if (sws.Settings.OcrMinBlackLevelPercent != 0)
                {
                    sbArgs.Append(" --minpercentblack ").Append(sws.Settings.OcrMinBlackLevelPercent);
                }
                if (sws.Settings.OcrMinWhiteLevelPercent != 0)
                {
                    sbArgs.Append(" --minpercentwhite ").Append(sws.Settings.OcrMinWhiteLevelPercent);
                }
                if (sws.Settings.ConvertToPDFA)
                {
                    sbArgs.Append(" --pdfa");
                }
                if (!string.IsNullOrEmpty(sws.Settings.OcrDataDir))
                {
                    sbArgs.Append(" -d \"").Append(sws.Settings.OcrDataDir).Append('"');
                }
                if (sws.Settings.OcrAccuracy != 1) // balanced == default
                {
                    sbArgs.Append(" -a ").Append(sws.Settings.OcrAccuracy);
                }
                if (sws.Settings.OcrDetectRotation)
                {
                    sbArgs.Append(" -r");
                }
                if (sws.Settings.OcrIgnoreImageCount)
                {
                    sbArgs.Append(" -x");
                }

                // Redirecting stdout and stderr requires UseShellExecute false.
                ProcessStartInfo psi = new ProcessStartInfo("GallaLor.exe", sbArgs.ToString())
                {
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                StringBuilder sbOutput = new StringBuilder(1024);
                StringBuilder sbError = new StringBuilder(512);
                // Kept in the field so that ShutDown can kill the process while this method is
                // waiting.
                _processOcr = new Process { StartInfo = psi };
                _processOcr.ErrorDataReceived += (sender, e) => sbError.Append(e.Data);
                _processOcr.OutputDataReceived += (sender, e) => sbOutput.AppendLine(e.Data);
                // The start time also marks the temporary OCR files for the cleanup in finally.
                dtStartTime = DateTime.Now;
                if (_processOcr.Start())
                {
                    _processOcr.BeginOutputReadLine();
                    _processOcr.BeginErrorReadLine();
                    // Timeout von OCR-Prozess hochgesetzt da einige PDF-Dateien bei der Umwandlung in TIF mehrere Minuten bzw. zeigen keine Fortschrittsmeldung
                    if (!_processOcr.WaitForExit(1000 * (200 * nPages))) // 200s pro Seite
                    {   // Zeitüberschreitung, Prozess beenden
                        _processOcr.Kill();
                        _processOcr.WaitForExit();
                        _processOcr.Dispose();
                        _processOcr = null;
                        strError = "Zeitüberschreitung";
                        return null;
                    }

                    // The timed wait does not wait for the asynchronous stdout/stderr handlers;
                    // the untimed one does, so the output below is complete.
                    _processOcr.WaitForExit();
                    // auswerten des Prozessergebnisses
                    exitcode = _processOcr.ExitCode;
                    _processOcr.Dispose();
                    _processOcr = null;
                    // Only exit code 0 counts as success.
                    if (exitcode == 0)
                    {   // Erfolg
                        // For example, "a.pdf\r\nb.pdf\r\n" gives ["a.pdf", "b.pdf"]; empty
                        // entries from CR/LF pairs are dropped.
                        return sbOutput.ToString().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                    else
                    {
                        // Code 4, which means the file already contains text, is also reported as
                        // an error and therefore uses up a try.
                        switch (exitcode)
                        {
                            case 1:
                                strError = "Argumentfehler";
                                break;
                            case 2:
                                strError = "Dateifehler";
                                break;
                            case 3:
                                strError = "Ausnahme: " + sbError?.ToString();
                                break;
                            case 4:
                                strError = "Datei enthält Text. OCR wird nicht durchgeführt.";
                                break;
                            default:
                                strError = "OCR-Prozess endet mit " + exitcode.ToString();
                                break;
                        }
                        return null;
                    }
                }
                else
                {
                    strError = "OCR-Prozess konnte nicht gestartet werden";
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the timeout wait failing, becomes the error text and is
                // counted as a failed try.
                strError = ex.Message;
                return null;
            }
            finally
            {
                // A process still running here can only come from an exception path. It is killed,
                // and the temporary files from this run are cleaned up.
                if (_processOcr?.HasExited == false)
                {
                    try
                    {
                        _processOcr.Kill();
                        _processOcr.WaitForExit();
                        _processOcr.Dispose();
                        _processOcr = null;
                    }
                    catch
                    {
                    }
                    // Cleanup is keyed by the start time recorded just before the process was
                    // started.
                    global::Evvitra.Common.Utils.DeleteOcrTempFiles(dtStartTime);
                }
            }
        }

        // AsyncPattern
        private static void StartNew(Action action, TimeSpan pollInterval, CancellationToken token,
            TaskCreationOptions taskCreationOptions = TaskCreationOptions.None)
        {
            // Runs the action repeatedly on one task until the token is cancelled. The token is
            // also passed to StartNew, so an already cancelled token keeps the task from running
            // at all.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    for (; ; )
                    {
                        try
                        {
                            action();
                            if (token.IsCancellationRequested)
                            {
                                break;
                            }
                            // WaitOne returns true when Cancel signals the handle, so ShutDown
                            // ends the wait immediately instead of after pollInterval.
                            if (token.WaitHandle.WaitOne(pollInterval))
                            {
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            // An exception that escapes the action ends the polling for good;
                            // Worker catches its own exceptions per service.
                            return;
                        }
                    }
                }
                catch (DbException)
                {
                }
                catch (Exception)
                {
                }
            }, token, taskCreationOptions, TaskScheduler.Default);
        }

        #endregion
    }

}
