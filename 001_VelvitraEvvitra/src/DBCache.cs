/*
 * Keeps an in-memory list, per service, of staff entries and their incoming-mail flags, refreshed
 * by a background loop. Start launches a long-running task that runs Worker at once and then every
 * three hours until the token is cancelled. Worker queries each configured service database and
 * replaces the whole entry in EPDictionary under the service name, so readers on other threads get
 * either the old list or the new one.
 */
using Velvitra.Ext.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Velvitra.Evvitra {
  internal class DBCache {

    public class EPData {
      public string Name { get; set; }
      public string Kuerzel { get; set; }
      public bool Eingangspost { get; set; }
      public bool EingangspostSb { get; set; }
    }

    public static DBCache Instance { get; }
    static DBCache() {
      Instance = new DBCache();
    }

    private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
    private readonly TimeSpan _tsPollInterval = TimeSpan.FromHours(3.0);

    /// <summary>
    /// Runs the action once right away, then waits up to pollInterval. WaitOne returns true only
    /// when the token is cancelled, which ends the loop, and an exception escaping the action also
    /// ends it.
    /// </summary>
    private static void StartNew(Action<CancellationToken> action,
        TimeSpan pollInterval, CancellationToken token,
        TaskCreationOptions taskCreationOptions = TaskCreationOptions.None) {

      Task.Factory.StartNew(() => {
        try {
          while (true) {
            try {
              action.Invoke(token);
              if (token.IsCancellationRequested) break;
              if (token.WaitHandle.WaitOne(pollInterval)) break;
            }
            catch (Exception) { return; }
          }
        }
        catch (DbException) { }
        catch (Exception) { }
      }, token, taskCreationOptions, TaskScheduler.Default);
    }

    /// <summary>
    /// Keyed by service name. A service whose query has never succeeded has no entry.
    /// </summary>
    public ConcurrentDictionary<string, IEnumerable<EPData>> EPDictionary { get; } = new();

    private DBCache() { }

    public void Start() {
      StartNew(Worker, _tsPollInterval, _tokenSource.Token, TaskCreationOptions.LongRunning);
    }

    private void Worker(CancellationToken token) {
      foreach (var sett in Utils.Settings.Services) {
        var sws = new SettingsWithScopedLogger(sett, "DBCacheWorker." + sett.Name);
        sws.Logger.Verbose("Starte DBCacheWorker mit Task-ID {0}", Task.CurrentId);
        try {
          var ll = new LinkedList<EPData>();
          using (var env = Utils.Env(sett.Database)) {
            using var dbrd = env.InitCmd("select NAME, KUERZEL, EINGANGSPOST, EINGANGSPOSTEIGENE from MITARBEITER where (PASSIV = 0 or PASSIV is null) and exists(select MITARBEITERNAME from RECHTEVERWALTUNG, MITARBEITERGRUPPEN where (MITARBEITER.NAME = MITARBEITERGRUPPEN.MITARBEITERNAME and RECHTEVERWALTUNG.GRUPPE(+) = MITARBEITERGRUPPEN.GRUPPENNAME and (RECHT = 'Eingangspost' or GRUPPENNAME = 'Administratoren' ) ) or SB = 1)").
              ExecReader();
            // One buffer sized to the column count is reused for every row.
            var obj = new object[dbrd.FieldCount];
            while (dbrd.Read()) {
              dbrd.GetValues(obj);
              // A flag is true only for a short value above zero; a null or another type gives
              // false, e.g. DBNull gives false.
              ll.AddLast(new EPData {
                Name = (string)obj[0],
                Kuerzel = (string)obj[1],
                Eingangspost = (obj[2] as short?).GetValueOrDefault() > 0,
                EingangspostSb = (obj[3] as short?).GetValueOrDefault() > 0,
              });
            }
          }
          EPDictionary[sett.Name] = ll;
          // Cancellation skips the services not yet read in this pass.
          if (token.IsCancellationRequested) break;
        }
        catch (Exception ex) {
          // On failure the previous list for this service stays, and the loop moves on to the next
          // service.
          sws.Logger.Error(ex, "Ausnahme bei Lesen der Posteingangsrechte");
        }
      }
    }
  }
}
