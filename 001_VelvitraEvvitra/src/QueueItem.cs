/*
 * Holds one queued document with its HNR, note, attempt and page counts and the name of its
 * service settings. ScanSettings resolves that name on each access, and InitPhysDatei uses the
 * result to decide where PhysDatei points.
 */
using System;
using System.Linq;

namespace Velvitra.Evvitra {
  class QueueItem {
    public int Hnr;
    public string Notiz;
    public DateTime Erstellt;
    public int Versuche;
    public int Seiten;
    public string Setting;

    public string LogScope { get; set; }

    public string Datei { get; set; }
    public string PhysDatei { get; set; }

    internal ScanServiceSettings ScanSettings {
      get {
        // Null when Setting is empty or no service has exactly that name; the first match wins.
        ScanServiceSettings stMatch = null;
        if (!string.IsNullOrEmpty(Setting)) {
          Utils.Settings.Services.FirstOrDefault();
          foreach (var sett in Utils.Settings.Services) {
            if (sett.Name == Setting) {
              stMatch = sett;
              break;
            }
          }
        }
        return stMatch;
      }
    }

    internal void InitPhysDatei() {
      var settings = ScanSettings;
      if (settings != null) {
        if (settings.StoreDocumentsInDatabase) {
          // GetTempFileName creates the file, which LoadFileFromDb needs because it opens it with
          // FileMode.Truncate.
          PhysDatei = System.IO.Path.GetTempFileName();
          DatabaseFileStorage.LoadFileFromDb(settings.DocumentDatabase, Hnr, PhysDatei);
        }
        else {
          PhysDatei = settings.TransformPath(Datei);
        }
      }
      else
        PhysDatei = Datei;
    }
  }
}
