/*
 * Reads, lists, deletes, updates and inserts task rows in FRISTEN, keeping reminders in
 * NACHRICHTEN (database version 4.1 and up) and history rows in FRISTENHISTORY. Every method works
 * through the SqlBaseEnv v: InitCmd sets the current command and a later Exec call runs it, so a
 * command can be prepared in one place and run or re-run further on. Notes longer than 254
 * characters are split. The first 254 go into FRISTEN.NOTIZEN and the rest into FRISTENNOTIZEN,
 * and both Get methods join the two parts again. With bShowExtraInfo, Get appends a separator and
 * info block to the notes, and Modify rebuilds that same block and strips it before saving. Delete
 * uses the single-row Get to find the owner, and each writing method ends with v.Commit.
 */
using System;
using System.Collections.Generic;
using Velvitra.Ralmevo.Dto;
using Velvitra.Ext.Data;
using System.Text;
using Velvitra.Ralmevo.Extensions;
using System.Text.RegularExpressions;

namespace Velvitra.Ralmevo.Data
{
    public class Todos
    {
        /// <summary>
        /// Sole instance, created once by the static constructor and handed out through Instance,
        /// since the constructor is private.
        /// </summary>
        private static readonly Todos _instance;
        static Todos() { _instance = new Todos(); }
        public static Todos Instance { get { return _instance; } }
        private Todos() { }
        /// <summary>
        /// Loads one task by FRNR and returns a new Frist in every case, so a caller cannot tell
        /// "not found" from the result being null. The reminder is read from NACHRICHTEN for
        /// strSBKuerzel. With bShowExtraInfo, the file number, rubrum, conversation partner and
        /// callback number are appended to Notizen.
        /// </summary>
        public Frist Get(SqlBaseEnv v, int nId, string strSBKuerzel, Boolean bShowExtraInfo = false, Boolean bOnlyToDos = true )
        {
            Frist pf = new Frist();
            var dbVersion = Common.Instance.GetDbVersion(v);

            // The (+) outer join keeps tasks that have no FRISTENNOTIZEN row, and fn.NOTIZEN is
            // then null. The column order fixes the rec indexes 0 to 26 used below.
            var strSql = "select " +
                      "f.DATUMBEGINN, f.ART, f.NR, f.TEXT, f.FRNR, f.ERLEDIGT, f.STATUS, f.KUERZEL, f.SB, f.VORFRIST, f.NOTFRIST, f.ADRESSAT, f.MASTER, f.ERLEDIGT_DATUM, f.PRIVAT, f.ARTNR, f.KZ, f.PRIORITAET, f.DATUM, f.DAUER, f.NOTIZEN, f.HNR, f.GESPRAECHSPARTNER, f.RUFNUMMER, f.ZULETZTGEAENDERTAM, fn.NOTIZEN, f.ROWID " +
                      "from FRISTEN f, FRISTENNOTIZEN fn " +
                      "where (f.FRNR = :1) and (f.FRNR = fn.FRNR(+) )";
            v.InitCmd( strSql, v.CCmdArg( nId ) ).ExecReader( ( rec, bReset ) =>
            {
                // Each column maps NULL or DBNull to a default: DateTime.MinValue for dates, ""
                // for strings and 0 for numbers. Writers such as Modify map DateTime.MinValue back
                // to NULL.
                pf.DatumBeginn = rec[0] == null || DBNull.Value.Equals( rec[0] ) ? DateTime.MinValue : (DateTime)rec[0];
                pf.Art = rec[1] == null || DBNull.Value.Equals( rec[1] ) ? "" : (string)rec[1];
                pf.Nr = rec[2] == null || DBNull.Value.Equals( rec[2] ) ? 0 : (int)rec[2];
                pf.Text = rec[3] == null || DBNull.Value.Equals( rec[3] ) ? "" : (string)rec[3];
                pf.FrNr = rec[4] == null || DBNull.Value.Equals( rec[4] ) ? 0 : (int)rec[4];
                pf.Erledigt = rec[5] == null || DBNull.Value.Equals( rec[5] ) ? "" : (string)rec[5];
                pf.Status = rec[6] == null || DBNull.Value.Equals( rec[6] ) ? "" : (string)rec[6];
                pf.Kuerzel = rec[7] == null || DBNull.Value.Equals( rec[7] ) ? "" : (string)rec[7];
                pf.SB = rec[8] == null || DBNull.Value.Equals( rec[8] ) ? "" : (string)rec[8];
                pf.Vorfrist = rec[9] == null || DBNull.Value.Equals( rec[9] ) ? DateTime.MinValue : (DateTime)rec[9];
                pf.Notfrist = rec[10] == null || DBNull.Value.Equals( rec[10] ) ? "" : (string)rec[10];
                pf.Adressat = rec[11] == null || DBNull.Value.Equals( rec[11] ) ? 0 : (int)rec[11];
                pf.Master = rec[12] == null || DBNull.Value.Equals( rec[12] ) ? 0 : (int)rec[12];
                pf.Erledigt_Datum = rec[13] == null || DBNull.Value.Equals( rec[13] ) ? DateTime.MinValue : (DateTime)rec[13];
                pf.Privat = rec[14] == null || DBNull.Value.Equals( rec[14] ) ? "" : (string)rec[14];
                pf.ArtNr = rec[15] == null || DBNull.Value.Equals( rec[15] ) ? 0 : (int)rec[15];
                pf.KZ = rec[16] == null || DBNull.Value.Equals( rec[16] ) ? 0 : (int)rec[16];
                pf.Prioritaet = rec[17] == null || DBNull.Value.Equals( rec[17] ) ? "" : (string)rec[17];
                pf.Datum = rec[18] == null || DBNull.Value.Equals( rec[18] ) ? DateTime.MinValue : (DateTime)rec[18];
                // DAUER is read as a date-time and only its time of day is kept, so a stored value
                // at 01:30 becomes a TimeSpan of 1 hour 30 minutes.
                pf.Dauer = rec[19] == null || DBNull.Value.Equals( rec[19] ) ? new TimeSpan() : ((DateTime)rec[19]).TimeOfDay;
                pf.Notizen = rec[20] == null || DBNull.Value.Equals( rec[20] ) ? "" : (string)rec[20];
                pf.HNr = rec[21] == null || DBNull.Value.Equals( rec[21] ) ? 0 : (int)rec[21];
                pf.Gespraechspartner = rec[22] == null || DBNull.Value.Equals( rec[22] ) ? "" : (string)rec[22];
                pf.Rufnummer = rec[23] == null || DBNull.Value.Equals( rec[23] ) ? "" : (string)rec[23];
                pf.ZuletztGeaendertAm = rec[24] == null || DBNull.Value.Equals( rec[24] ) ? DateTime.MinValue : (DateTime)rec[24];
                // The overflow part arrives as a char array and is appended after the first 254
                // characters, which rebuilds the text that Add and Modify split.
                pf.Notizen = pf.Notizen + (rec[25] == null || DBNull.Value.Equals( rec[25] ) ? "":  new string((Char[])rec[25]));
                pf.RowId = rec[26] as string;

                // Unlike the list reader, this callback returns false; if several rows were
                // delivered, each one would overwrite pf.
                return false;
            } );

            // Da in DB Versionen vor 4.1 diese Informationen in der Aufgabe gespeichert werden,
            // wird die Erinnerung hier geholt.
            if (dbVersion >= 4.1M)
            {
                strSql = "select ERINNERUNGSDATUM from NACHRICHTEN where FRNR = :1 and AN = :2 and KZ = :3";

                // The lookup keys on pf.FrNr, which stays 0 when no task row was read. KZ is 7
                // when bOnlyToDos is set and otherwise the task's own KZ. With no matching row,
                // the date is DateTime.MinValue.
                pf.ErinnerungsDatum = v.InitCmd( strSql, v.CCmdArg( pf.FrNr ), v.CCmdArg( strSBKuerzel ), ( bOnlyToDos ) ? v.CCmdArg( 7 ) : v.CCmdArg( pf.KZ ) ).ExecDateTime() ?? DateTime.MinValue;
            }

            // The block always starts with the separator line, even when no further line follows.
            // Modify depends on this exact text and order to find the block and remove it again.
            if (bShowExtraInfo)
            { 
                 StringBuilder sbNotizen = new StringBuilder(512);

                 sbNotizen.Append("\r\n----------");

                 if (pf.Nr > 0)
                 {
                    strSql = "select AZ, RUBRUM from AKTEN where NR = :1";

                    object[] objAz = v.InitCmd(strSql, v.CCmdArg(pf.Nr)).ExecVector();

                    if (objAz != null)
                    {
                        // A DBNull value is not a string, so "as string" yields null and
                        // IsNullOrEmpty already skips it. Only non-empty text is appended.
                        if (!string.IsNullOrEmpty(objAz[0] as string) && !DBNull.Value.Equals(objAz[0]))
                        {
                            sbNotizen.Append("\r\nAktenzeichen: ").Append(objAz[0].ToString());
                        }

                        if (!string.IsNullOrEmpty(objAz[1] as string) && !DBNull.Value.Equals(objAz[1]))
                        {
                            sbNotizen.Append("\r\nRubrum: ").Append(objAz[1].ToString());
                        }
                    }
                 }

                 if (!string.IsNullOrEmpty(pf.Gespraechspartner)
                     )
                 {
                      sbNotizen.Append("\r\nGesprächspartner: ").Append(pf.Gespraechspartner);
                 }

                 if (!string.IsNullOrEmpty(pf.Rufnummer)
                     )
                 {
                      sbNotizen.Append("\r\nRückruf unter: ").Append(pf.Rufnummer);
                 }

                 pf.Notizen = pf.Notizen + sbNotizen.ToString();
            }
            return pf;
        }
        /// <summary>
        /// Returns a list of tasks in one of two modes. With bOnlyToDos, it returns kz 3 tasks in a
        /// date window for one user, plus the 'Pool' tasks if bShowPool is set. Without it, it
        /// returns all non-deleted entries for the file number nNr. Reminders and extra info are
        /// then added per task, as in the single-row Get.
        /// </summary>
        public List<Frist> Get( SqlBaseEnv v, string sSBKuerzel, DateTime dtStart, DateTime dtEnd, bool bShowErledigte = false, bool bShowPool = false, Boolean bShowExtraInfo = false, Boolean bOnlyToDos = true, int nNr = 0 )
        {
            var liFr = new List<Frist>();
            var dbVersion = Common.Instance.GetDbVersion(v);

            string wherestring = "";
            string strSql = "";
            if (bOnlyToDos)
            {
                // The parentheses are opened here and closed across the following appends. For
                // example, with bShowPool false and bShowErledigte true, the text reads: dates
                // match, and (kuerzel = :5 or (sb = :6 with an empty kuerzel)), and status is one
                // of the open states or 'erledigt', and kz = 3, plus the join.
                wherestring = "where ( ( (datum >= :1 and datum <= :2) or (erledigt_datum >= :3 and erledigt_datum <= :4) ) and ( (kuerzel = :5";

                if( bShowPool)
                {
                    wherestring = wherestring + " or kuerzel = 'Pool' ";
                }
                // The second way a task can match is by owner: its sb equals the user, but only
                // when it has no kuerzel assigned at all.
                wherestring = wherestring + ") or ((sb = :6) and (kuerzel is null or kuerzel = '')) ) and (status='offen' or status='in Bearbeitung' or status='delegiert' or status='zurückgestellt' or status='' or status is null ";

                if ( bShowErledigte )
                {
                    wherestring = wherestring + "or status = 'erledigt' ";
                }

                // The statement closes the status group, restricts the rows to kz 3 and adds the
                // outer join, then closes the outermost parenthesis opened at the start of
                // wherestring.
                wherestring = wherestring + ") and (kz=3) and (f.FRNR = fn.FRNR(+) ) )";

                strSql =
                   "select " +
                    "f.DATUMBEGINN, f.ART, f.NR, f.TEXT, f.FRNR, f.ERLEDIGT, f.STATUS, f.KUERZEL, f.SB, f.VORFRIST, f.NOTFRIST, f.ADRESSAT, f.MASTER, f.ERLEDIGT_DATUM, f.PRIVAT, f.ARTNR, f.KZ, f.PRIORITAET, f.DATUM, f.DAUER, f.NOTIZEN, f.HNR, f.GESPRAECHSPARTNER, f.RUFNUMMER, f.ZULETZTGEAENDERTAM, fn.NOTIZEN, f.ROWID " +
                    "from FRISTEN f, FRISTENNOTIZEN fn "+ wherestring;

                      // The command is only prepared here and is run by the shared ExecReader
                      // below. The erledigt_datum bounds use the date parts only, so an end of
                      // 17:30 becomes midnight of that day. If erledigt_datum carries a time, a
                      // completion later on the last day falls outside the range.
                      v.InitCmd(strSql, v.CCmdArg(dtStart), v.CCmdArg(dtEnd), v.CCmdArg(dtStart.Date), v.CCmdArg(dtEnd.Date), v.CCmdArg(sSBKuerzel), v.CCmdArg(sSBKuerzel));
            }
            else
            {
                // Without bOnlyToDos, a file number is required, and nNr 0 returns the empty list
                // without querying.
                if (nNr == 0)
                    return liFr;

                // Deleted entries are always excluded. Completed ones are excluded unless
                // bShowErledigte is set, and this mode has no kz or date filter.
                wherestring = "where nr = :1 and not status = 'gelöscht'";

                if (!bShowErledigte)
                {
                     wherestring = wherestring + " and not status = 'erledigt'";
                }
                wherestring = wherestring + " and (f.FRNR = fn.FRNR(+) )";

                strSql =
                   "select " +
                    "f.DATUMBEGINN, f.ART, f.NR, f.TEXT, f.FRNR, f.ERLEDIGT, f.STATUS, f.KUERZEL, f.SB, f.VORFRIST, f.NOTFRIST, f.ADRESSAT, f.MASTER, f.ERLEDIGT_DATUM, f.PRIVAT, f.ARTNR, f.KZ, f.PRIORITAET, f.DATUM, f.DAUER, f.NOTIZEN, f.HNR, f.GESPRAECHSPARTNER, f.RUFNUMMER, f.ZULETZTGEAENDERTAM, fn.NOTIZEN, f.ROWID " +
                    "from FRISTEN f, FRISTENNOTIZEN fn " + wherestring;

                v.InitCmd(strSql, v.CCmdArg(nNr));
            }

            // Runs whichever command the branch above prepared. When bReset is signalled, the rows
            // collected so far are discarded so they are not added twice. The callback returns
            // true for each row.
            v.ExecReader((rec, bReset) =>
            {
                if (bReset) liFr.Clear();

                // Unlike the single-row Get, NULL strings stay null here instead of becoming "". A
                // number not boxed as int becomes 0 rather than causing a cast error, and a NULL
                // date becomes default(DateTime), which is DateTime.MinValue.
                Frist pf = new Frist
                {
                    DatumBeginn = (rec[0] as DateTime?).GetValueOrDefault(),
                    Art = rec[1] as string,
                    Nr = (rec[2] as int?).GetValueOrDefault(),
                    Text = rec[3] as string,
                    FrNr = (rec[4] as int?).GetValueOrDefault(),
                    Erledigt = rec[5] as string,
                    Status = rec[6] as string,
                    Kuerzel = rec[7] as string,
                    SB = rec[8] as string,
                    Vorfrist = (rec[9] as DateTime?).GetValueOrDefault(),
                    Notfrist = rec[10] as string,
                    Adressat = (rec[11] as int?).GetValueOrDefault(),
                    Master = (rec[12] as int?).GetValueOrDefault(),
                    Erledigt_Datum = (rec[13] as DateTime?).GetValueOrDefault(),
                    Privat = rec[14] as string,
                    ArtNr = (rec[15] as int?).GetValueOrDefault(),
                    KZ = (rec[16] as int?).GetValueOrDefault(),
                    Prioritaet = rec[17] as string,
                    Datum = (rec[18] as DateTime?).GetValueOrDefault(),
                    Dauer = (rec[19] as DateTime?).GetValueOrDefault().TimeOfDay,
                    Notizen = rec[20] as string,
                    HNr = (rec[21] as int?).GetValueOrDefault(),
                    Gespraechspartner = rec[22] as string,
                    Rufnummer = rec[23] as string,
                    ZuletztGeaendertAm = rec[24] == null || DBNull.Value.Equals( rec[24] ) ? DateTime.MinValue : (DateTime)rec[24],
                    RowId = rec[26] as string
                };

                // A null Notizen joined with "" gives "", so a task with no notes in either table
                // ends up with an empty string.
                pf.Notizen = pf.Notizen + (rec[25] == null || DBNull.Value.Equals(rec[25]) ? "" : new string((Char[])rec[25]));

                liFr.Add(pf);
                return true;
            });

            // Da in DB Versionen vor 4.1 diese Informationen in der Aufgabe gespeichert werden,
            // wird die Erinnerung hier geholt.
            if (dbVersion >= 4.1M)
            {
                // Runs one NACHRICHTEN query per task, using the same KZ rule as the single-row
                // Get.
                foreach(var t in liFr)
                {
                    strSql = "select ERINNERUNGSDATUM from NACHRICHTEN where FRNR = :1 and AN = :2 and KZ = :3";

                    t.ErinnerungsDatum = v.InitCmd(strSql, v.CCmdArg(t.FrNr), v.CCmdArg(sSBKuerzel), (bOnlyToDos) ? v.CCmdArg( 7 ) : v.CCmdArg( t.KZ )).ExecDateTime() ?? DateTime.MinValue;
                }
            }

            if (bShowExtraInfo)
            {

                // The AKTEN query is prepared once with a placeholder argument of 1. Inside the
                // loop, only its first parameter, v[0].Value, is replaced before each ExecVector,
                // which relies on v keeping this command between calls.
                strSql = "select AZ, RUBRUM from AKTEN where NR = :1";

                v.InitCmd( strSql, v.CCmdArg(1));

                foreach (var t in liFr)
                {
                    StringBuilder sb = new StringBuilder(512);

                    sb.Append("\r\n----------");


                    // Tasks with no file number skip the AKTEN lookup but still get the separator
                    // and the partner and phone lines.
                    if (t.Nr > 0)
                    {
                        v[0].Value = t.Nr;

                        object[] objAz = v.ExecVector();

                        if (objAz != null)
                        {
                            if (!string.IsNullOrEmpty(objAz[0] as string) && !DBNull.Value.Equals( objAz[0]))
                            {
                                sb.Append("\r\nAktenzeichen: ").Append(objAz[0].ToString());
                            }

                            if (!string.IsNullOrEmpty(objAz[1] as string) && !DBNull.Value.Equals(objAz[1]))
                            {
                                sb.Append("\r\nRubrum: ").Append(objAz[1].ToString());
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(t.Gespraechspartner)
                        )
                    {
                        sb.Append("\r\nGesprächspartner: ").Append(t.Gespraechspartner);
                    }

                    if (!string.IsNullOrEmpty(t.Rufnummer)
                        )
                    {
                        sb.Append("\r\nRückruf unter: ").Append(t.Rufnummer);
                    }

                    // The appended block matches the single-row Get line for line, so Modify can
                    // strip notes read through either method.
                    t.Notizen = t.Notizen + sb.ToString();
                }
            }
            return liFr;
        }
        /// <summary>
        /// Deletes a task with its overflow notes and history, and with its reminder on version 4.1
        /// and up. This is allowed when the task's SB equals strSBKuerzel. Otherwise the employee
        /// with that Kuerzel needs the right 'Aufgaben_d' or 'Administratorrechte'. Without
        /// permission, the method returns silently with nothing deleted and no commit.
        /// </summary>
        public void Delete( SqlBaseEnv v, int nId, string strSBKuerzel )
        {
            var dbVersion = Common.Instance.GetDbVersion(v);
            Boolean bDeleteAllowed = false;
         
            if (Get(v, nId, strSBKuerzel).SB != strSBKuerzel)
            {
                // When no employee has this Kuerzel, nr is null, no rights are checked and
                // deletion stays refused.
                var nr = v.InitCmd("select nr from MITARBEITER where KUERZEL = :1", v.CCmdArg(strSBKuerzel)).ExecShort();

                if (nr.HasValue)
                {
                    foreach (var strRecht in Mitarbeiter.Instance.GetRechte(v, nr.Value))
                    {
                      if ( (strRecht == "Aufgaben_d") || ( strRecht == "Administratorrechte" ) )
                      {
                         bDeleteAllowed = true;
                         break;
                      }
                    }
                }
            }
            else
            {
                bDeleteAllowed = true;
            }

            if ( bDeleteAllowed)
            {
                // All deletes run before a single Commit, so they are committed together. On
                // version 4.1 and up, only this user's KZ 7 reminders for the task are removed.
                v.InitCmd("delete from FRISTEN where frnr = :1", v.CCmdArg(nId)).ExecNonQuery();
                v.InitCmd("delete from FRISTENNOTIZEN where frnr = :1", v.CCmdArg(nId)).ExecNonQuery();
                v.InitCmd("delete from FRISTENHISTORY where frnr = :1", v.CCmdArg(nId)).ExecNonQuery();
                if (dbVersion >= 4.1M)
                {
                   v.InitCmd("delete from NACHRICHTEN where frnr = :1 and AN = :2 and KZ = :3 ", v.CCmdArg(nId), v.CCmdArg(strSBKuerzel), v.CCmdArg(7)).ExecNonQuery();
                }

                v.Commit();
            }
        }
        /// <summary>
        /// Saves an edited task. It strips the extra-info block that Get may have appended and
        /// splits the notes at 254 characters. It then updates FRISTEN, replaces the overflow row,
        /// replaces this user's reminder and writes a history row, then commits.
        /// </summary>
        public void Modify( SqlBaseEnv v, Frist frist, string strSBKuerzel)
        {

            var dbVersion = Common.Instance.GetDbVersion(v);

            // The block is rebuilt from current data, and only an exact match is removed. If
            // AKTEN, the partner or the phone number changed after the task was read, the old
            // block stays in the notes and is saved.
            var sbNotizen = new StringBuilder(512).Append("\r\n----------");

            if (frist.Nr > 0)
            {
                var result = v.InitCmd("select AZ, RUBRUM from AKTEN where NR = :1", v.CCmdArg(frist.Nr)).ExecVector();
                // When no AKTEN row is found, result is null, so az and re are null and both
                // conditions below are false.
                var az = result?[0] as string;
                var re = result?[1] as string;
                TermineTodosExt.AppendIf(sbNotizen, !string.IsNullOrEmpty(az), new[] { "\r\nAktenzeichen: ", az });
                TermineTodosExt.AppendIf(sbNotizen, !string.IsNullOrEmpty(re), new[] { "\r\nRubrum: ", re });
            }

            if (!string.IsNullOrEmpty(frist.Gespraechspartner)
                )
            {
                sbNotizen.Append("\r\nGesprächspartner: ").Append(frist.Gespraechspartner);
            }

            if (!string.IsNullOrEmpty(frist.Rufnummer)
                )
            {
                sbNotizen.Append("\r\nRückruf unter: ").Append(frist.Rufnummer);
            }

            // frist.Notizen must not be null here, because Replace and Length are called on it.
            frist.Notizen = frist.Notizen.Replace(sbNotizen.ToString(), "");

            string sNotizen = frist.Notizen;
            string sNoti = null;
            // For example, 300 characters put 254 into FRISTEN and 46 into FRISTENNOTIZEN. Exactly
            // 254 characters stay whole and leave sNoti null.
            if (sNotizen.Length > 254)
            {
                sNoti = sNotizen.Substring(254);
                sNotizen = sNotizen.Substring(0, 254);
            }

            // Only these columns are written, so fields such as Art, KZ, Vorfrist or Dauer keep
            // their stored values. A completion date of DateTime.MinValue is stored as NULL.
            v.InitCmd("update FRISTEN set nr=:1, datum=:2, text=:3, notizen=:4, sb=:5, status=:6, zuletztgeaendertam=:7, privat=:8, prioritaet=:9, erledigt_datum=:10, erledigt=:11 where frnr=:12",
                v.CCmdArg(frist.Nr),
                v.CCmdArg(frist.Datum),
                v.CCmdArg(frist.Text),
                v.CCmdArg(sNotizen),
                v.CCmdArg(frist.SB),
                v.CCmdArg(frist.Status),
                v.CCmdArg(frist.ZuletztGeaendertAm),
                v.CCmdArg(frist.Privat),
                v.CCmdArg(frist.Prioritaet),
                (frist.Erledigt_Datum.Equals(DateTime.MinValue) ? v.CCmdArgNull(System.Data.DbType.DateTime) : v.CCmdArg(frist.Erledigt_Datum)),
                v.CCmdArg(frist.Erledigt),
                v.CCmdArg(frist.FrNr)
            ).ExecNonQuery();

            // The old overflow row is always deleted first, so notes that shrank to 254 characters
            // or fewer leave no stale remainder behind.
            v.InitCmd("delete from FRISTENNOTIZEN where frnr=:1 ", v.CCmdArg(frist.FrNr)).ExecNonQuery();

            if (sNoti != null)
            {
                v.InitCmd("insert into FRISTENNOTIZEN (frnr, notizen) values (:1, :2) ", v.CCmdArg(frist.FrNr), v.CCmdArg(sNoti)).ExecNonQuery();
            }

            if (dbVersion >= 4.1M)
            {
                // Any KZ 7 reminder of this user is removed. A new one is written only for a
                // reminder date in the future, so a past date or DateTime.MinValue clears the
                // reminder.
                v.InitCmd("delete from NACHRICHTEN where FRNR = :1 and AN = :2 and KZ = :3", v.CCmdArg(frist.FrNr), v.CCmdArg(strSBKuerzel), v.CCmdArg( 7 )).ExecNonQuery();

                if (frist.ErinnerungsDatum > DateTime.Now)
                {
                    int nachNr = v.NextIndex("NACHRICHTEN", "NACHRICHTENNR");

                    v.InitCmd("insert into NACHRICHTEN (AN, FRNR, NACHRICHTENNR, NR, VON, ERINNERUNGSDATUM, KZ, DATUM ) values(:1, :2, :3, :4, :5, :6, :7, :8 ) ",
                       v.CCmdArg(strSBKuerzel),
                       v.CCmdArg(frist.FrNr),
                       v.CCmdArg(nachNr),
                       v.CCmdArg(frist.Nr),
                       v.CCmdArg(strSBKuerzel),
                       v.CCmdArg(frist.ErinnerungsDatum),
                       v.CCmdArg(7),
                       v.CCmdArg(frist.Datum)).ExecNonQuery();
                }
            }

            // From version 4.0, the history row also records art, status and kz 3 with
            // sysdatetime. Older databases get only the base columns with sysdate.
            if (dbVersion >= 4.0M)
            {
                v.InitCmd("insert into FRISTENHISTORY (nr, frnr, datum_frist, text, benutzer, erledigt, art, status, kz, datum) values(:1, :2, :3, :4, :5, :6, :7, :8, :9, sysdatetime)",
                  v.CCmdArg(frist.Nr),
                  v.CCmdArg(frist.FrNr),
                  v.CCmdArg(frist.Datum),
                  v.CCmdArg(frist.Text),
                  v.CCmdArg(frist.SB),
                  v.CCmdArg(frist.Erledigt),
                  v.CCmdArg("Aufgabe"),
                  v.CCmdArg(frist.Status),
                  v.CCmdArg( (short)3 )).ExecNonQuery();
            }
            else
            {
                v.InitCmd("insert into FRISTENHISTORY (nr, frnr, datum_frist, text, benutzer, erledigt, datum) values(:1, :2, :3, :4, :5, :6, sysdate)",
                    v.CCmdArg(frist.Nr),
                    v.CCmdArg(frist.FrNr),
                    v.CCmdArg(frist.Datum),
                    v.CCmdArg(frist.Text),
                    v.CCmdArg(frist.SB),
                    v.CCmdArg(frist.Erledigt)
                ).ExecNonQuery();
            }

            v.Commit();
        }
        /// <summary>
        /// Creates a task and returns its new FRNR. A single file reference in Text, such as
        /// "*123/24" or "*123", sets Nr and is removed from Text, but only if AKTEN holds that
        /// number. The insert is retried with a new number for error code 805, up to ten times.
        /// </summary>
        public int Add( SqlBaseEnv v, Frist frist, string kuerzel )
        {
            var dbVersion = Common.Instance.GetDbVersion(v);

            // The alternative with the year is listed first, so "*12/24" matches as a whole
            // instead of as "*12" alone.
            var aznrrge = new Regex(@"\*\d{1,6}/\d{2}|\*\d{1,6}");
            int aznr;

            // With no reference, or with two or more, Text and Nr stay as given.
            if (aznrrge.Matches(frist.Text).Count == 1)
            {
                var ander = aznrrge.Match(frist.Text).Value.Split('/');

                aznr = 0;
                if (ander.Length == 2)
                {
                    // "*123/24" splits into "*123" and "24", giving 2024 × 1,000,000 + 123 =
                    // 2024000123. Without a year, the current year takes the place of 2024.
                    aznr = Convert.ToInt32("20" + ander[1]) * 1000000 + Convert.ToInt32(ander[0].Replace("*", ""));
                }
                else if (ander.Length == 1)
                {
                    aznr = DateTime.Now.Year * 1000000 + Convert.ToInt32(ander[0].Replace("*", ""));
                }

                if (aznr > 0)
                {
                    var testnr = v.InitCmd("select NR from AKTEN where NR = :1", v.CCmdArg(aznr)).ExecInt();

                    if (testnr != null && testnr.Value == aznr)
                    {
                        // Only the reference itself is removed, so any spaces around it stay in
                        // Text.
                        frist.Text = Regex.Replace(frist.Text, @"\*\d{1,6}/\d{2}|\*\d{1,6}", string.Empty);
                        frist.Nr = aznr;
                    }
                }
            }

            for (int cntTry = 1; cntTry <= 10; cntTry++)
            {
                try
                {
                    // Each attempt takes a new FRNR, so a retry after error 805 does not reuse the
                    // number that failed.
                    var nNewFrNr = v.NextIndex("FRISTEN", "FRNR");

                    // Short notes go wholly into FRISTEN. Any FRISTENNOTIZEN row already under the
                    // new number is still deleted, so it cannot be joined onto this task.
                    if (frist.Notizen.Length <= 254)
                    {
                        v.InitCmd("insert into FRISTEN (nr, frnr, datum, text, notizen, sb, zuletztgeaendertam, privat, status, prioritaet, kz, art ) values (:1, :2, :3, :4, :5, :6, :7, :8, :9, :10, 3, 'Aufgabe')",
                        v.CCmdArg(frist.Nr),
                        v.CCmdArg(nNewFrNr),
                        v.CCmdArg(frist.Datum),
                        v.CCmdArg(frist.Text),
                        v.CCmdArg(frist.Notizen),
                        v.CCmdArg(frist.SB),
                        v.CCmdArg(frist.ZuletztGeaendertAm),
                        v.CCmdArg(frist.Privat),
                        v.CCmdArg(frist.Status),
                        v.CCmdArg(frist.Prioritaet)
                        ).ExecNonQuery();

                        v.InitCmd("delete from FRISTENNOTIZEN where frnr=:1 ", v.CCmdArg(nNewFrNr)).ExecNonQuery();

                    }
                    else
                    {
                        // Long notes are split as in Modify, with the first 254 characters in
                        // FRISTEN and the rest in one FRISTENNOTIZEN row.
                        var sNoti0 = frist.Notizen.Substring(0, 254);
                        var sNotizen = frist.Notizen.Substring(254);

                        v.InitCmd("insert into FRISTEN (nr, frnr, datum, text, notizen, sb, zuletztgeaendertam, privat, status, prioritaet, kz, art ) values (:1, :2, :3, :4, :5, :6, :7, :8, :9, :10, 3, 'Aufgabe')",
                        v.CCmdArg(frist.Nr),
                        v.CCmdArg(nNewFrNr),
                        v.CCmdArg(frist.Datum),
                        v.CCmdArg(frist.Text),
                        v.CCmdArg(sNoti0),
                         v.CCmdArg(frist.SB),
                        v.CCmdArg(frist.ZuletztGeaendertAm),
                        v.CCmdArg(frist.Privat),
                        v.CCmdArg(frist.Status),
                        v.CCmdArg(frist.Prioritaet)
                        ).ExecNonQuery();

                        v.InitCmd("delete from FRISTENNOTIZEN where frnr=:1 ", v.CCmdArg(nNewFrNr)).ExecNonQuery();

                        v.InitCmd("insert into FRISTENNOTIZEN (frnr, notizen) values (:1, :2) ", v.CCmdArg(nNewFrNr), v.CCmdArg(sNotizen)).ExecNonQuery();
                    }

                    // A reminder for kuerzel is written only when its date lies in the future, and
                    // it uses the new FRNR and the file number found above.
                    if (dbVersion >= 4.1M)
                    {
                        if (frist.ErinnerungsDatum > DateTime.Now)
                        {
                            int nachNr = v.NextIndex("NACHRICHTEN", "NACHRICHTENNR");

                            v.InitCmd("insert into NACHRICHTEN (AN, FRNR, NACHRICHTENNR, NR, VON, ERINNERUNGSDATUM, KZ, DATUM ) values(:1, :2, :3, :4, :5, :6, :7, :8 ) ",
                               v.CCmdArg(kuerzel),
                               v.CCmdArg(nNewFrNr),
                               v.CCmdArg(nachNr),
                               v.CCmdArg(frist.Nr),
                               v.CCmdArg(kuerzel),
                               v.CCmdArg(frist.ErinnerungsDatum),
                               v.CCmdArg( 7 ),
                               v.CCmdArg(frist.Datum)).ExecNonQuery();
                        }
                    }


                    if (dbVersion >= 4.0M)
                    {
                        v.InitCmd("insert into FRISTENHISTORY (nr, frnr, datum_frist, text, benutzer, erledigt, art, status, kz, datum) values(:1, :2, :3, :4, :5, :6, :7, :8, :9, sysdatetime)",
                           v.CCmdArg(frist.Nr),
                           v.CCmdArg(nNewFrNr),
                           v.CCmdArg(frist.Datum),
                           v.CCmdArg(frist.Text),
                           v.CCmdArg(frist.SB),
                           v.CCmdArg(frist.Erledigt),
                           v.CCmdArg("Aufgabe"),
                           v.CCmdArg(frist.Status),
                           v.CCmdArg( (short)3) ).ExecNonQuery();
                    }
                    else
                    {
                        v.InitCmd("insert into FRISTENHISTORY (nr, frnr, datum_frist, text, benutzer, erledigt, datum) values(:1, :2, :3, :4, :5, :6, sysdate)",
                            v.CCmdArg(frist.Nr),
                            v.CCmdArg(nNewFrNr),
                            v.CCmdArg(frist.Datum),
                            v.CCmdArg(frist.Text),
                            v.CCmdArg(frist.SB),
                            v.CCmdArg(frist.Erledigt)
                             ).ExecNonQuery();
                    }

                    // The inserts of one attempt are committed together, and only then is the new
                    // number returned.
                    v.Commit();

                    return nNewFrNr;

                }
                catch (System.Data.Common.DbException ex)
                {
                    // Only error code 805 leads to a retry. The rollback discards the rows this
                    // attempt wrote, and the new transaction serves the next attempt. Any other
                    // database error is rethrown unchanged.
                    if (ex.ErrorCode == 805)
                    {
                        v.Rollback();
                        v.BeginTransaction();
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            // Reached only after ten attempts all failed with code 805.
            throw new ApplicationException("Die Aufgabe konnte nicht angelegt werden da keine freie FRNR ermittelt werden konnte!");
        }
    }
}
