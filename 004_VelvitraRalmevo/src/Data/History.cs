/*
 * Writes and reads the history entries of a case (Akte) through a SqlBaseEnv, and only Add
 * commits. Add keeps at most 254 UTF-8 bytes of text in HISTORY.HTEXT and puts the rest in an
 * overflow row in HISTORYHTEXT. The read methods run their main query, then append that overflow
 * back onto Text. TableExists checks on optional tables (KATEGORIEN, HISTORY_ACCESS, VORGELEGT,
 * HISTORY_EINGANG) decide which statements run. GetOrdner rebuilds a case's folder tree and the
 * entry numbers filed in each folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Velvitra.Ext.Data;
using Velvitra.Ralmevo.Dto;

namespace Velvitra.Ralmevo.Data
{
  /// <summary>
  /// Stateless singleton reached through Instance; the private constructor stops other code from
  /// creating more objects.
  /// </summary>
  public class History
  {
    #region fields
    private static readonly History _instance = new History();
    public const int EntryHidden = 0;
    public const int EntryVisible = 1;
    public const int EntryNew = 2;
    #endregion

    #region properties
    public static History Instance
    {
      get { return _instance; }
    }
    #endregion

    #region constructor
    private History()
    {
    }
    #endregion


    /// <summary>
    /// Inserts one entry plus its dependent rows and returns the new HNR, or -1 if every attempt
    /// hit a duplicate key. h.Text must not be null. A positive Akte must exist, otherwise an
    /// ApplicationException is thrown; an Akte of 0 or below skips the check.
    /// </summary>
    public int Add(SqlBaseEnv v, HistoryEntryAdd h)
    {
      if (h.Akte > 0 && !Akten.Instance.Exists(v, h.Akte))
        throw new ApplicationException("Die Akte existiert nicht");

      string strMemoSource = null;
      var strText = h.Text;
      Encoding e = Encoding.UTF8;

      // For text longer than 254 chars, the cut starts at 254 and moves left until the prefix fits
      // in 254 bytes; the rest goes to strMemoSource. Example: 300 ASCII chars keep 254 and move
      // 46.
      if (strText.Length > 254)
      {
        int n = 254;
        while (e.GetByteCount(strText.Substring(0, n)) > 254) n--;
        strMemoSource = strText.Substring(n);
        // Overflow shorter than five chars is padded with spaces to six. Example: 256 ASCII chars
        // leave a 2-char remainder, stored as 6 chars. The readers append it back with those
        // trailing spaces.
        if (strMemoSource.Length < 5) strMemoSource = strMemoSource.PadRight(6);
        strText = strText.Remove(n);
      }
      else if (e.GetByteCount(strText) > 254)
      {
        // Text of at most 254 chars can still exceed 254 bytes when it has multi-byte chars, so
        // the search starts one char shorter. Example: 200 'ä' (400 bytes) shrink to n = 127,
        // which is 254 bytes, and 73 chars move to the overflow.
        int n = strText.Length - 1;
        while (e.GetByteCount(strText.Substring(0, n)) > 254) n--;
        strMemoSource = strText.Substring(n);
        if (strMemoSource.Length < 5) strMemoSource = strMemoSource.PadRight(6);
        strText = strText.Remove(n);
      }

      // This flag decides both whether betnr is written and whether the KAT_HNR category link is
      // attempted.
      bool bNoPostaktenvorlauf = v.TableExists("KATEGORIEN");

      // The catch also increments i, so each failed attempt uses two loop steps and at most five
      // inserts are tried before -1 is returned.
      for (int i = 0; i < 10; i++)  // mehrere Versuche für einen nicht eindeutigen Index
      {
        try
        {
          // A fresh HNR is drawn on every attempt, so a collision on one number is retried with
          // the next.
          int nIndex = v.NextIndex("HISTORY", "HNR");
          // Bit 2 of Posteingang writes -1 into knr; otherwise knr is NULL.
          v.InitCmd("insert into HISTORY (hnr, knr, hdat, hart, datei, nr, htext, benutzer, betnr) values (:1, :2, :3, :4, :5, :6, :7, :8, :9)",
            v.CCmdArg(nIndex),
            v.CCmdArg(((int)h.Posteingang & 2) != 0 ? (object)(-1) : DBNull.Value, DbType.Int32),
            v.CCmdArg(h.Dat),
            v.CCmdArg(h.Art),
            v.CCmdArg(h.Datei),
            v.CCmdArg(h.Akte),
            v.CCmdArg(strText),
            v.CCmdArg(h.Benutzer),
            bNoPostaktenvorlauf ? v.CCmdArg(h.BetNr) : v.CCmdArgNull(DbType.Int32));
          v.ExecNonQuery();

          // Gives the participant an access row marked read at the current time. When
          // HISTORY_ACCESS exists, Get and GetEntry need this row to list the entry.
          if (h.BetNr > 0 && h.VisibleOnline)
          {
            v.InitCmd("insert into HISTORY_ACCESS (HNR, BETNR, GELESEN) values(:1, :2, :3)",
              v.CCmdArg(nIndex),
              v.CCmdArg(h.BetNr),
              v.CCmdArg(DateTime.Now)).ExecNonQuery();
          }

          if (bNoPostaktenvorlauf)
          {
            // Finds the category number through the participant's role in the case. The entry is
            // filed in KAT_HNR only when a value comes back.
            short? n = v.InitCmd("select k.katnr from betakt b, betins bi, kategorien k into :fct_nKatnr  " +
              "where bi.text = b.art and b.betnr = :1 and k.kategorie = bi.kategorie and b.nr = :2",
              v.CCmdArg(h.BetNr),
              v.CCmdArg(h.Akte)).ExecShort();
            if (n.HasValue)
            {
              v.InitCmd("insert into KAT_HNR (HNR, KATNR) values(:1, :2)",
                v.CCmdArg(nIndex),
                v.CCmdArg(n.Value)).ExecNonQuery();
            }
          }

          // The overflow is written as bytes in Encoding.Default, not UTF-8; Get, GetEntry and
          // GetForMitarbeiter read it back as char[].
          if (!String.IsNullOrEmpty(strMemoSource))
            v.InitCmd("insert into HISTORYHTEXT (HNR, HTEXT) values (:1, :2)",
              v.CCmdArg(nIndex),
              v.CCmdArg(Encoding.Default.GetBytes(strMemoSource), DbType.Binary)).ExecNonQuery();

          // Bit 1 of Posteingang with a positive Akte routes the entry to the case's clerk (SB).
          // Nothing is routed if no employee name is found for that Kürzel.
          if (h.Akte > 0 && ((int)h.Posteingang & 1) != 0)
          {
            // Posteingang
            string strSB = v.InitCmd("select SB from AKTEN where NR=:1",
              v.CCmdArg(h.Akte)).ExecScalar() as string;
            string strLastName = v.InitCmd("select NAME from MITARBEITER where KUERZEL=:1",
              v.CCmdArg(strSB)).ExecScalar() as string;

            if (!String.IsNullOrEmpty(strLastName))
            {
              // VORGELEGT takes precedence over HISTORY_EINGANG; if neither table exists, no inbox
              // row is written.
              if (v.TableExists("VORGELEGT"))
              {
                v.InitCmd("insert into POSTEINGANG (HNR, VERSENDUNGSART) values(:1, 'Onlineakte')",
                  v.CCmdArg(nIndex)).ExecNonQuery();

                // The sender defaults to oA. A named sender other than Onlineakte is resolved to
                // its Kürzel, and a failed lookup stores NULL.
                string strVonKuerzel = "oA";
                if (!String.IsNullOrEmpty(h.Vorgelegt) && h.Vorgelegt != "Onlineakte")
                  strVonKuerzel = v.InitCmd("select KUERZEL from MITARBEITER where NAME=:1",
                    v.CCmdArg(h.Vorgelegt)).ExecScalar() as string;

                v.InitCmd("insert into VORGELEGT (KZ, HNR, VON, AN, GELESEN) values (1, :1, :2, :3, 0)",
                  v.CCmdArg(nIndex),
                  v.CCmdArg(String.IsNullOrEmpty(strVonKuerzel) ? null : strVonKuerzel, DbType.String),
                  v.CCmdArg(strSB)).ExecNonQuery();
              }
              else if (v.TableExists("HISTORY_EINGANG"))
              {
                // This variant stores the clerk's name and the sender exactly as given, not as
                // Kürzel.
                v.InitCmd("insert into HISTORY_EINGANG (HNR, NAME, VORGELEGT_VON, GELESEN) values (:1, :2, :3, 0)",
                  v.CCmdArg(nIndex),
                  v.CCmdArg(strLastName),
                  v.CCmdArg(String.IsNullOrEmpty(h.Vorgelegt) ? null : h.Vorgelegt, DbType.String)).ExecNonQuery();
              }
            }
          }

          // All inserts of one attempt are committed together, after the last of them has
          // succeeded.
          v.Commit();
          return nIndex;
        }
        catch (DbException excSql)
        {
          // Any other database error leaves the loop at once and reaches the caller.
          if (excSql.ErrorCode != 805)  // Primärschlüsselverletzung
            throw;
          i++;
        }
      }
      return -1;
    }


    /// <summary>
    /// Lists the entries of case nAkte visible to participant nBeteiligter, newest first. With
    /// HISTORY_ACCESS, only entries that have an access row for that participant appear, and
    /// Gelesen comes from that row. Without it, HISTORY.ADVONET&gt;=1 decides and Gelesen is
    /// MinValue.
    /// </summary>
    public IEnumerable<HistoryEntry> Get(SqlBaseEnv v, int nAkte, int nBeteiligter)
    {
      bool bHistoryAccess = v.TableExists("HISTORY_ACCESS");
      string strCmd;
      if (bHistoryAccess)
        strCmd = "select distinct h.HNR, h.NR, h.HDAT, h.HART, h.HTEXT, h.BENUTZER, h.DATEI, h.MODIFIED, ha.GELESEN" +
          " from HISTORY h, HISTORY_ACCESS ha, BETAKT b" +
          " where h.HNR=ha.HNR and b.NR=h.NR and h.NR=:1 and ha.BETNR=b.BETNR and b.BETNR=:2" +
          " order by h.HDAT desc";
      else
        strCmd = "select distinct h.HNR, h.NR , h.HDAT, h.HART, h.HTEXT, h.BENUTZER, h.DATEI, h.MODIFIED" +
          " from HISTORY h, BETAKT b" +
          " where h.NR=:1 and b.NR=h.NR and b.BETNR=:2 and h.ADVONET>=1" +
          " order by HDAT desc";

      LinkedList<HistoryEntry> liHi = new LinkedList<HistoryEntry>();
      v.InitCmd(strCmd, v.CCmdArg(nAkte), v.CCmdArg(nBeteiligter)).ExecReader(delegate(IDataRecord rec, bool bReset)
      {
        // Discards the rows gathered so far when the reader reports a reset, so the list reflects
        // a single pass.
        if (bReset) liHi.Clear();
        // A NULL NR becomes -1 and NULL dates become DateTime.MinValue.
        HistoryEntry h = new HistoryEntry
        {
          HNr = rec[0].ToInt(),
          BetNr = nBeteiligter,
          Akte = (rec[1] as int?) ?? -1,
          Dat = (rec[2] as DateTime?) ?? DateTime.MinValue,
          Art = rec[3] as string,
          Text = rec[4] as string,
          Benutzer = rec[5] as string,
          Datei = rec[6] as string,
          Modified = (rec[7] as DateTime?) ?? DateTime.MinValue
        };
        if (bHistoryAccess)
          h.Gelesen = rec[8] as DateTime?;
        else
          h.Gelesen = DateTime.MinValue;
        liHi.AddLast(h);
        return true;
      });

      // Ausgelagerten Text hinzufügen
      DbParameter paraHnr = v.InitCmd("select HTEXT from HISTORYHTEXT where HNR=:1", v.CCmdArg(0)).Cmd.Parameters[0];
      // The command prepared above stays current, so each pass only rebinds its single parameter
      // and re-runs it, instead of building a new command per entry.
      foreach (HistoryEntry h in liHi)
      {
        paraHnr.Value = h.HNr;
        char[] arc = v.ExecScalar() as char[];
        if (arc != null)
        {
          // Appending the overflow after the head restores the full text that Add split.
          string strText = new String(arc);
          if (!String.IsNullOrEmpty(strText)) h.Text += strText;
        }
      }

      return liHi;
    }


    /// <summary>
    /// Returns one entry by HNR under the same visibility rules as Get, or null when no row
    /// matches.
    /// </summary>
    public HistoryEntry GetEntry(SqlBaseEnv v, int nHnr, int nBeteiligter)
    {
      string strCmd;
      bool bHistoryAccess = v.TableExists("HISTORY_ACCESS");
      if (bHistoryAccess)
        strCmd = "select distinct h.HNR, h.NR, h.HDAT, h.HART, h.HTEXT, h.BENUTZER, h.DATEI, h.MODIFIED, ha.GELESEN" +
          " from HISTORY h, HISTORY_ACCESS ha, BETAKT b" +
          " where h.HNR=ha.HNR and b.NR=h.NR and h.HNR=:1 and ha.BETNR=b.BETNR and b.BETNR=:2" +
          " order by h.HDAT desc";
      else
        strCmd = "select distinct h.HNR, h.NR , h.HDAT, h.HART, h.HTEXT, h.BENUTZER, h.DATEI, h.MODIFIED" +
          " from HISTORY h, BETAKT b" +
          " where h.HNR=:1 and b.NR=h.NR and b.BETNR=:2 and h.ADVONET>=1" +
          " order by HDAT desc";

      object[] ao = v.InitCmd(strCmd, v.CCmdArg(nHnr), v.CCmdArg(nBeteiligter)).ExecVector();
      if (ao == null) return null;

      HistoryEntry h = new HistoryEntry
      {
        HNr = ao[0].ToInt(),
        BetNr = nBeteiligter,
        Akte = (ao[1] as int?) ?? -1,
        Dat = (ao[2] as DateTime?) ?? DateTime.MinValue,
        Art = ao[3] as string,
        Text = ao[4] as string,
        Benutzer = ao[5] as string,
        Datei = ao[6] as string,
        Modified = (ao[7] as DateTime?) ?? DateTime.MinValue
      };
      if (bHistoryAccess)
        h.Gelesen = ao[8] as DateTime?;
      else
        h.Gelesen = DateTime.MinValue;

      // Ausgelagerten Text hinzufügen
      object o = v.InitCmd("select HTEXT from HISTORYHTEXT where HNR=:1", v.CCmdArg(nHnr)).ExecScalar();
      char[] arc = o as char[];
      if (arc != null) h.Text += new String(arc);

      return h;
    }


    /// <summary>
    /// Lists every entry of the case, with no participant or ADVONET filter, newest first, and puts
    /// ROWID in RowId. BetNr stays unset and Gelesen is MinValue.
    /// </summary>
    public IEnumerable<HistoryEntry> GetForMitarbeiter(SqlBaseEnv v, int nAkte)
    {
      LinkedList<HistoryEntry> liHi = new LinkedList<HistoryEntry>();
      v.InitCmd("select HNR, NR, HDAT, HART, HTEXT, BENUTZER, DATEI, MODIFIED, ROWID" +
        " from HISTORY" +
        " where NR=:1" +
        " order by HDAT desc",
        v.CCmdArg(nAkte)).ExecReader(delegate(IDataRecord rec, bool bReset)
        {
          if (bReset) liHi.Clear();
          HistoryEntry h = new HistoryEntry
          {
            HNr = rec[0].ToInt(),
            Akte = (rec[1] as int?) ?? -1,
            Dat = (rec[2] as DateTime?) ?? DateTime.MinValue,
            Art = rec[3] as string,
            Text = rec[4] as string,
            Benutzer = rec[5] as string,
            Datei = rec[6] as string,
            Modified = (rec[7] as DateTime?) ?? DateTime.MinValue,
            Gelesen = DateTime.MinValue,
            RowId = rec[8] as string
          };
          liHi.AddLast(h);
          return true;
        });

      // Ausgelagerten Text hinzufügen
      DbParameter paraHnr = v.InitCmd("select HTEXT from HISTORYHTEXT where HNR=:1", v.CCmdArg(0)).Cmd.Parameters[0];
      foreach (HistoryEntry h in liHi)
      {
        paraHnr.Value = h.HNr;
        char[] arc = v.ExecScalar() as char[];
        if (arc != null) 
        {
          string strText = new String(arc);
          if (!String.IsNullOrEmpty(strText)) h.Text += strText;
        }
      }
      return liHi;
    }


    /// <summary>
    /// Builds the folder list from history_tree rows with HNR=0, then attaches the entry numbers
    /// from rows with HNR&gt;0.
    /// </summary>
    public List<Velvitra.Ralmevo.Dto.Ordner> GetOrdner(SqlBaseEnv v, int nAkte)
    {
      List<Velvitra.Ralmevo.Dto.Ordner> lio = new List<Velvitra.Ralmevo.Dto.Ordner>();
      string strCmd = "select EBENE, ORDNERNR, ORDNERNAME, LFD from history_tree where nr = :1 and HNR=0 order by LFD ASC";
      using (DbDataReader r = v.InitCmd(strCmd, v.CCmdArg(nAkte)).ExecReader())
      while (r.Read())
      {
        Velvitra.Ralmevo.Dto.Ordner o = new Velvitra.Ralmevo.Dto.Ordner();
        o.Ebene = r[0] as short?;
        o.OrdnerNr = (r[1] as short?) ?? 0;
        o.Name = r[2] as string;
        o.Lfd = (r[3] as short?) ?? 0;
        if (o.Ebene == 1)
          o.Master = 0;
        else
        {
          // A folder's parent is the latest folder read one level up: the highest Lfd at Ebene-1,
          // with ties going to the highest OrdnerNr. Example: level-1 folders at Lfd 1 (no. 10)
          // and Lfd 3 (no. 12) give a level-2 folder at Lfd 4 the Master 12. Rows come ordered by
          // LFD, so a parent must precede its children; Max throws on an empty set.
          int maxLfd = lio.Where(x => x.Ebene == o.Ebene - 1).Select(x => x.Lfd).Max();
          o.Master = lio.Where(x => x.Ebene == o.Ebene - 1 && x.Lfd == maxLfd).Select(x => x.OrdnerNr).Max();
        }
        lio.Add(o);
      }

      strCmd = "select ORDNERNR, HNR from history_tree where nr = :1 and HNR>0 order by LFD ASC";
      using (DbDataReader r = v.InitCmd(strCmd, v.CCmdArg(nAkte)).ExecReader())
      while (r.Read())
      {
        short onr = (r[0] as short?) ?? 0;
        // Every folder with that number receives the HNR, and a NULL HNR is stored as 0.
        foreach (Velvitra.Ralmevo.Dto.Ordner o in lio.Where(x => x.OrdnerNr == onr))
        {
          if (o.HNr == null)
          {
            List<int> li = new List<int>();
            li.Add(r[1] as int? ?? 0);
            o.HNr = li.ToArray();
          }
          else
          {
            // The existing array is copied into a list and rebuilt for each added entry.
            List<int> li = new List<int>(o.HNr);
            li.Add(r[1] as int? ?? 0);
            o.HNr = li.ToArray();
          }
        }
      }
      return lio;
    }


    /// <summary>
    /// Returns null when no entry has that HNR or its DATEI is NULL.
    /// </summary>
    public string GetFileName(SqlBaseEnv v, int nHnr)
    {
      return v.InitCmd("select DATEI from HISTORY where HNR=:1", v.CCmdArg(nHnr)).ExecScalar() as string;
    }
  }
}
