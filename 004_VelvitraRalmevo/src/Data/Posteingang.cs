/*
 * Builds an employee's unread inbox from the VORGELEGT rows addressed to that employee's Kürzel.
 * One joined query gathers the entry, the case and the overflow text. A second pass then tries to
 * replace each Vorgelegt value with an employee name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Velvitra.Ext.Data;
using Velvitra.Ralmevo.Dto;

namespace Velvitra.Ralmevo.Data
{
  public class Posteingang
  {
    #region fields
    private static readonly Posteingang _instance = new Posteingang();
    #endregion

    #region properties
    public static Posteingang Instance
    {
      get { return _instance; }
    }
    #endregion

    #region constructor
    private Posteingang()
    {
    }
    #endregion

    /// <summary>
    /// Throws ArgumentOutOfRangeException when the employee number has no row. Name on each result
    /// is the recipient's own name.
    /// </summary>
    public IEnumerable<InboxEntry> Get(SqlBaseEnv v, int nMitarbeiter)
    {
      List<InboxEntry> liInbox = new List<InboxEntry>();
      object[] ao = v.InitCmd("select NAME, KUERZEL " +
        "from MITARBEITER where NR=:1",
        v.CCmdArg(nMitarbeiter)).ExecVector();
      if (ao == null)
        throw new ArgumentOutOfRangeException("nMitarbeiter", "Der Mitarbeiter existiert nicht.");
      string strMitarbeitername = (string)ao[0];
      string strKuerzel = (string)ao[1];

      // The (+) markers are outer joins, so a missing case, overflow text or sender still yields
      // the row, with NULL columns. GELESEN 0 or NULL counts as unread.
      v.InitCmd("select h.HNR, a.NR, a.AZ, a.RUBRUM, h.HDAT, h.HART, h.HTEXT, h.DATEI, ma.NAME, h.BETNR, ht.HTEXT " +
        "from HISTORY h, AKTEN a, VORGELEGT vg, MITARBEITER ma, HISTORYHTEXT ht " +
        "where a.NR(+) = h.NR and h.HNR = ht.HNR(+) and h.HNR = vg.HNR and vg.VON=ma.KUERZEL(+) and vg.AN = :1 and ( vg.GELESEN = 0 or vg.GELESEN is null )",
        v.CCmdArg(strKuerzel)).ExecReader(delegate(IDataRecord rec, bool bReset)
        {
          if (bReset) liInbox.Clear();
          InboxEntry h = new InboxEntry
          {
            Name = strMitarbeitername,
            HNr = rec[0].ToInt(),
            Akte = (rec[1] as int?) ?? -1,
            Az = rec[2] as string,
            Rubrum = rec[3] as string,
            Dat = rec[4] as DateTime?,
            Art = rec[5] as string,
            Text = rec[6] as string,
            Datei = rec[7] as string,
            Vorgelegt = rec[8] as string,
            BetNr = (rec[9] as int?) ?? -1
          };
          // The overflow text from HISTORYHTEXT arrives in the same row and is appended directly,
          // rather than through a separate query per entry as in History.Get.
          char[] arc = rec[10] as char[];
          if (arc != null) h.Text += new String(arc);
          liInbox.Add(h);
          return true;
        });

      // Liste "Von" im Nachlauf auflösen, damit nicht immer die gleichen Kürzel angefragt werden
      v.InitCmd("select NAME from MITARBEITER where KUERZEL=:1", v.CCmdArg(""));
      // The prepared command is re-run with its first parameter rebound for each entry; a value
      // that matches no Kürzel is kept as it was.
      foreach (InboxEntry h in liInbox)
      {
        v[0].Value = h.Vorgelegt;
        string strName = v.ExecScalar() as string;
        if (!String.IsNullOrEmpty(strName))
          h.Vorgelegt = strName;
      }
      return liInbox;
    }
  }
}
