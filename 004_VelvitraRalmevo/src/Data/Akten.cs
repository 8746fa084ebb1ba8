using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Velvitra.Ext.Data;

namespace Velvitra.Ralmevo.Data
{
  /// <summary>
  /// Singleton lookups of cases (AKTEN).
  /// </summary>
  public class Akten
  {
    private static readonly Akten _instance = new Akten();

    // A case reference is a running number and a two-digit year, e.g. 123/24.
    private static readonly Regex _regexAz = new Regex(@"(?<![\d/])\d{1,6}/\d{2}(?![\d/])");

    public static Akten Instance
    {
      get { return _instance; }
    }

    private Akten()
    {
    }

    public bool Exists(SqlBaseEnv v, int nNr)
    {
      return v.InitCmd("select count(*) from AKTEN where NR=:1", v.CCmdArg(nNr)).ExecInt() > 0;
    }

    /// <summary>
    /// Every case whose AZ is one of the distinct references in the text. When nothing is found,
    /// strError says why.
    /// </summary>
    public IEnumerable<SucheAZResult> SucheAz(SqlBaseEnv v, string strText, out string strError)
    {
      strError = null;
      List<string> liAz = _regexAz.Matches(strText ?? string.Empty).Cast<Match>().Select(m => m.Value).Distinct().ToList();
      List<SucheAZResult> liFound = new List<SucheAZResult>();
      if (liAz.Count == 0)
      {
        strError = "Kein Aktenzeichen im Text gefunden";
        return liFound;
      }

      foreach (string strAz in liAz)
      {
        int? nNr = v.InitCmd("select NR from AKTEN where AZ=:1", v.CCmdArg(strAz)).ExecInt();
        if (nNr.HasValue)
          liFound.Add(new SucheAZResult { Nr = nNr.Value, AZ = strAz });
      }

      if (liFound.Count == 0)
        strError = "Keine Akte zu den Aktenzeichen " + string.Join(", ", liAz) + " gefunden";
      return liFound;
    }
  }
}
