using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Velvitra.Evvitra {
  /// <summary>
  /// Parst bei Dateien zusätzliche Kommandos
  /// </summary>
  internal static class CmdParser {
    static readonly Regex _reReplace;
    static readonly Regex _reNextIndex;

    static CmdParser() {
      _reReplace = new Regex(@"%[a-zA-Z0-9]+%");
      _reNextIndex = new Regex(@"\$NextIndex *\(([a-zA-Z0-9]+) *, *([a-zA-Z0-9]+) *\)\$");
    }

    /// <summary>
    /// Ersetzt Marker, die von "%" umrahmt sind mit Werten aus dem mapVars.
    /// Die HNR wird dort als 'HNR' erwartet.
    /// Wird kein Wert im mapVars gefunden, wird der Marker entfernt.
    /// </summary>
    /// <param name="mapVars"></param>
    /// <param name="strIn"></param>
    /// <returns></returns>
    public static string ReplaceVars(Dictionary<string, object> mapVars, string strIn) {
      // A marker is percent signs around letters and digits only; the name between them is the
      // lookup key, case-sensitive unless mapVars was built otherwise. For "Akte_%HNR%.pdf" with
      // HNR = 4711 the result is "Akte_4711.pdf".
      return _reReplace.Replace(strIn, (m) => {
        var k = m.ToString().Trim('%');
        object v;
        if (mapVars.TryGetValue(k, out v))
          return v.ToString();
        // An unknown marker is dropped rather than left in place, so "%X%" with no X entry
        // vanishes from the name.
        return string.Empty;
      });
    }

    /// <summary>
    /// Ersetzt NextIndex-Kommandos innerhalb von "$" durch den übergebenen Index
    /// </summary>
    /// <param name="strIn"></param>
    /// <param name="nIndex"></param>
    /// <returns></returns>
    public static string ReplaceNextIndex(string strIn, int nIndex) {
      // Every NextIndex command in the string gets the same index; spaces around the parentheses
      // and comma are tolerated by the pattern.
      return _reNextIndex.Replace(strIn, (m) => nIndex.ToString());
    }

    /// <summary>
    /// Findet die Tabelle und die Spalte des im Namen enthaltenen NextIndex-Kommandos
    /// </summary>
    /// <param name="strIn"></param>
    /// <param name="strTable"></param>
    /// <param name="strColumn"></param>
    public static void FindNextIndex(string strIn, out string strTable, out string strColumn) {
      strTable = string.Empty;
      strColumn = string.Empty;
      // Only the first NextIndex command is read; with none, both outputs stay empty strings.
      var m = _reNextIndex.Match(strIn);
      if (m != null && m.Success) {
        strTable = m.Groups[1].Value;
        strColumn = m.Groups[2].Value;
      }
    }
  }
}
