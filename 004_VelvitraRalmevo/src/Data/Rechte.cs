/*
 * Gets an employee's rights: the number is resolved to a name, and every later query joins on that
 * name. A member of the "Administratoren" group gets only the marker "Administratorrechte". Anyone
 * else gets the distinct rights of all their groups.
 */
using Velvitra.Ext.Data;
using System.Collections.Generic;
using System.Data;

namespace Velvitra.Ralmevo.Data
{
    /// <summary>
    /// Berechtigungsverwaltung
    /// </summary>
    public class Rechte
    {
        /// <summary>
        /// Static C'tor
        /// </summary>
        static Rechte()
        {
            Instance = new Rechte();
        }

        /// <summary>
        /// Instanz
        /// </summary>
        public static Rechte Instance { get; }

        /// <summary>
        /// Übernimmt alle Rechte eines Mitarbeiters incl. Rechte aus Gruppen.
        /// </summary>
        /// <param name="v"></param>
        /// <param name="nMaNr"></param>
        /// <returns></returns>
        public static string[] Get(SqlBaseEnv v, int nMaNr)
        {
            var strName = v.InitCmd("select NAME from MITARBEITER where NR=:1", v.CCmdArg(nMaNr)).ExecScalar() as string;

            // If no matching group row exists, the scalar is null and the check fails, so the code
            // falls through to the group rights.
            if ("Administratoren" == v.InitCmd("select GRUPPENNAME from MITARBEITERGRUPPEN where GRUPPENNAME='Administratoren' and MITARBEITERNAME=:1", v.CCmdArg(strName)).ExecScalar() as string)
            {
                return new string[] { "Administratorrechte" };
            }

            v.InitCmd("select distinct( recht ) from rechteverwaltung rv, mitarbeitergruppen mg where mg.gruppenname = rv.gruppe and mg.mitarbeitername = :1", v.CCmdArg(strName));
            LinkedList<string> liRechte = new LinkedList<string>();

            v.ExecReader((IDataRecord rec, bool bReset) =>
            {
                // A reset signal drops the rows gathered so far, so the list holds rows from a
                // single pass only.
                if (bReset)
                {
                    liRechte.Clear();
                }
                liRechte.AddLast(rec[0] as string);
                return true;
            });

            // The result has one entry per distinct right, and it is empty when the employee's
            // groups grant none.
            var liOut = new string[liRechte.Count];
            liRechte.CopyTo(liOut, 0);
            return liOut;
        }

        /// <summary>
        /// Protected C'tor
        /// </summary>
        protected Rechte()
        {
        }

    }


}
