/*
 * Moves document bytes between streams or files and rows of the TEXTE table with KZ 4, found by NR
 * = hnr. Store inserts a new row, Update replaces the FILE blob of matching rows, and Load writes
 * the blob back into a file or stream. Failures inside the try blocks come back as the exception
 * message instead of being thrown, and null means success, so callers must check the returned
 * string.
 */
using Velvitra.Ext.Data;
using Serilog;
using System;
using System.IO;

namespace Velvitra.Evvitra {
  internal static class DatabaseFileStorage {
    public static string StoreFileInDb(SettingsWithScopedLogger sws, ScanInput si, int hnr) {
      // Rewinds first so the whole stream is stored even if it was read before.
      si.Stream.Position = 0;
      var blob = new byte[si.Stream.Length];
      si.Stream.Read(blob, 0, blob.Length);
      var s = StoreFileInDb(sws, si.FileName, blob, hnr);
      return s;
    }

    public static string StoreFileInDb(SettingsWithScopedLogger sws, String file, byte[] blob, int hnr) {
      string documentDatabase = null;
      try {
        using var env = Utils.Env(sws.Settings.DocumentDatabase);
        // The connection's database name is written as POOL and is also named in the success log.
        documentDatabase = env.Conn.Database;
        // The positional parameters :1 to :5 are bound in the order of the CCmdArg calls.
        env.InitCmd("insert into TEXTE (KZ, DATEI, POOL, LASTWRITETIME, NR, FILE) values (4, :1, :2, :3, :4, :5)",
            env.CCmdArg(Path.GetFileName(file)),
            env.CCmdArg(documentDatabase),
            env.CCmdArg(DateTime.Now),
            env.CCmdArg(hnr),
            env.CCmdArg(blob)
            ).ExecNonQuery();
        env.Commit();
      }
      catch (Exception ex) {
        return ex.Message;
      }
      // Reached only when the insert and the commit both succeeded.
      sws.Logger.Information("Dokument {file} zu HNR {hnr} wurde in die Dokumentdatenbank {db} gespeichert.", file, hnr, documentDatabase);
      return null;
    }

    public static string UpdateFileInDb(string documentDatabase, int hnr, Stream sourceStream) {
      sourceStream.Position = 0;
      var blob = new byte[sourceStream.Length];
      sourceStream.Read(blob, 0, blob.Length);
      return UpdateFileInDb(documentDatabase, hnr, blob);
    }

    public static string UpdateFileInDb(String documentDatabase, int hnr, String file) {
      var blob = File.ReadAllBytes(file);
      return UpdateFileInDb(documentDatabase, hnr, blob);
    }

    public static string UpdateFileInDb(String documentDatabase, int hnr, byte[] blob) {
      try {
        using var env = Utils.Env(documentDatabase);
        env.InitCmd("update TEXTE set FILE=:1 where NR=:2 and KZ=4", env.CCmdArg(blob), env.CCmdArg(hnr)).ExecNonQuery();
        env.Commit();
      }
      catch (Exception ex) {
        return ex.Message;
      }
      return null;
    }

    public static string LoadFileFromDb(String documentDatabase, int hnr, String file) {
      try {
        // FileMode.Truncate needs the file to exist. A missing file raises an IOException, which
        // is returned as its message.
        using (var fs = new FileStream(file, FileMode.Truncate, FileAccess.Write)) {
          return LoadFileFromDb(documentDatabase, hnr, fs);
        }
      }
      catch (IOException ex) {
        return ex.Message;
      }
    }

    public static string LoadFileFromDb(String documentDatabase, int hnr, Stream targetStream) {
      try {
        object[] osFile;
        using (var env = Utils.Env(documentDatabase)) {
          osFile = env.InitCmd("select DATEI, FILE from TEXTE where NR=:1 and KZ=4", env.CCmdArg(hnr)).ExecVector();
        }
        // FILE may come back as byte[] or as string. A string is written one byte per char,
        // keeping each char's low 8 bits, e.g. 'A' (65) becomes 65. Any other value writes
        // nothing.
        var blob = osFile[1] as byte[];
        if (blob != null)
          targetStream.Write(blob, 0, blob.Length);
        else if (osFile[1] is string str) {
          var bb = new byte[str.Length];
          int n = 0;
          foreach (var c in str) {
            bb[n++] = (byte)c;
          }
          targetStream.Write(bb, 0, bb.Length);
        }
        // Rewinds so the caller reads the loaded content from the start.
        targetStream.Position = 0;
      }
      catch (Exception ex) {
        return ex.Message;
      }
      return null;
    }
  }
}
