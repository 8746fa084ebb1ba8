/*
 * Answers employee lookups on MITARBEITER through a SqlBaseEnv: the Kürzel by name or number, the
 * number for a Kürzel and password, and the rights list of an employee.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Velvitra.Ext.Data;

namespace Velvitra.Ralmevo.Data
{
  public class Mitarbeiter
  {
    #region fields
    private static readonly Mitarbeiter _instance = new Mitarbeiter();
    #endregion

    #region properties
    public static Mitarbeiter Instance
    {
      get { return _instance; }
    }
    #endregion

    #region constructor
    private Mitarbeiter()
    {
    }
    #endregion

    public string GetKuerzel(SqlBaseEnv v, string strName)
    {
      return v.InitCmd("select KUERZEL from MITARBEITER where NAME=:1",
        v.CCmdArg(strName)).ExecScalar() as string;
    }

    public string GetKuerzel(SqlBaseEnv v, int nNr)
    {
      return v.InitCmd("select KUERZEL from MITARBEITER where NR=:1",
        v.CCmdArg(nNr)).ExecScalar() as string;
    }

    /// <summary>
    /// Compares the password value exactly as passed and returns -1 when no row matches; NR is read
    /// as a short.
    /// </summary>
    public int GetNrByKurzel(SqlBaseEnv v, string strKuerzel, string strEncryptedPassword)
    {
      return v.InitCmd("select NR from MITARBEITER where KUERZEL=:1 and PASSWORD=:2",
        v.CCmdArg(strKuerzel), v.CCmdArg(strEncryptedPassword)).ExecShort() ?? -1;
    }

    /// <summary>
    /// Resolves the number to a name first, because group membership is keyed by MITARBEITERNAME.
    /// </summary>
    public string[] GetRechte(SqlBaseEnv v, int nMaNr)
    {
      string strName = v.InitCmd("select NAME from MITARBEITER where NR=:1",
        v.CCmdArg(nMaNr)).ExecScalar() as string;

      // Membership in Administratoren returns the single right Administratorrechte, and the group
      // rights are then not read.
      if (v.InitCmd("select GRUPPENNAME from MITARBEITERGRUPPEN where GRUPPENNAME='Administratoren' and MITARBEITERNAME=:1",
            v.CCmdArg(strName)).ExecScalar() as string == "Administratoren")
        return new string[] { "Administratorrechte" };

      LinkedList<string> liRechte = new LinkedList<string>();
      // Otherwise collects each distinct right of every group the employee belongs to; an employee
      // in no group gets an empty array.
      v.InitCmd("select distinct( recht ) " +
        "from rechteverwaltung rv, mitarbeitergruppen mg " +
        "where mg.gruppenname = rv.gruppe " +
        "and mg.mitarbeitername = :1",
        v.CCmdArg(strName)).ExecReader(delegate(IDataRecord rec, bool bReset)
        {
          if (bReset) liRechte.Clear();
          liRechte.AddLast(rec[0] as string);
          return true;
        });

      return liRechte.ToArray();
    }
  }
}
