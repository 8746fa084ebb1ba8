using System.IO;

namespace Velvitra.Evvitra {
  internal class FileState {
    long _nSize;
    int _nSameSizeCount;

    /// <summary>
    /// Teilt die neue Filegröße mit. Wenn sich die Größe beim zweiten Mal nicht ändert
    /// wird ein Erfolg gemeldet.
    /// </summary>
    /// <param name="nSize"></param>
    /// <returns>true im Erfolgsfall</returns>
    public bool NewSize(long nSize) {
      // The count resets on every change; success comes only after the same size was reported
      // twice more after it first appeared. A first report of 0 already counts as a repeat.
      if (nSize == _nSize) {
        _nSameSizeCount++;
        if (_nSameSizeCount == 2)
          return true;
      }
      else {
        _nSize = nSize;
        _nSameSizeCount = 0;
      }
      return false;
    }

    public bool NewSize(string strPath) {
      try {
        var fi = new FileInfo(strPath);
        // A missing or unreadable file reports false without touching the counter.
        if (fi.Exists)
          return NewSize(fi.Length);
      }
      catch { }
      return false;
    }
  }
}
