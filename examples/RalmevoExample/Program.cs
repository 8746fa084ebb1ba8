/*
 * Looks up the clerk of a case, files a history entry for that case, lists the clerk's inbox, then
 * adds a to-do for the clerk and reads it back. Every step runs on the one SqlBaseEnv opened for
 * the first argument. The clerk's short name from AKTEN.SB is used three ways: as the MITARBEITER
 * key, as the user of the history entry and as the owner of the to-do.
 */
using System;
using Velvitra.Ext.Data;
using Velvitra.Ralmevo.Data;
using Velvitra.Ralmevo.Dto;

namespace RalmevoExample
{
    /// <summary>
    /// Adds a history entry for a case into its clerk's inbox, adds a to-do for the clerk, and
    /// prints both. Usage: RalmevoExample [database [case number]]; the database is found
    /// through sql.ini as the SQLBase provider finds it.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Without arguments the database RALMEVO and case 2024000123 are used. A second
            // argument that is not a whole number makes int.Parse throw before the database is
            // opened.
            string strDatabase = args.Length > 0 ? args[0] : "RALMEVO";
            int nAkte = args.Length > 1 ? int.Parse(args[1]) : 2024000123;

            using (var v = new SqlBaseEnv(strDatabase))
            {
                // The result is cast with as, so a result that is not a string gives null here
                // instead of an exception.
                string strSB = v.InitCmd("select SB from AKTEN where NR=:1", v.CCmdArg(nAkte)).ExecScalar() as string;
                short? nClerk = v.InitCmd("select NR from MITARBEITER where KUERZEL=:1", v.CCmdArg(strSB)).ExecShort();
                // The clerk number is needed for the inbox query below; without it the program
                // ends with exit code 1.
                if (nClerk == null)
                {
                    Console.Error.WriteLine("Case {0} with a clerk not found in {1}.", nAkte, strDatabase);
                    return 1;
                }

                // The entry names the clerk as user and ePosteingang.SB as its inbox, so it
                // belongs to the clerk whose inbox is listed below.
                int nHnr = History.Instance.Add(v, new HistoryEntryAdd
                {
                    Akte = nAkte,
                    Dat = DateTime.Now,
                    Art = "Eingangspost",
                    Text = "Schreiben des Gerichts",
                    Benutzer = strSB,
                    Posteingang = ePosteingang.SB,
                });
                Console.WriteLine("History entry {0} added to case {1}.", nHnr, nAkte);

                v.BeginTransaction();
                Console.WriteLine("Inbox of {0}:", strSB);
                foreach (InboxEntry e in Posteingang.Instance.Get(v, nClerk.Value))
                    Console.WriteLine("  {0} {1:d} {2} {3}: {4}", e.HNr, e.Dat, e.Az, e.Art, e.Text);

                int nFrNr = Todos.Instance.Add(v, new Frist
                {
                    Text = "Schreiben des Gerichts beantworten",
                    Notizen = "",
                    SB = strSB,
                    Nr = nAkte,
                    Datum = DateTime.Today.AddDays(7),
                    ZuletztGeaendertAm = DateTime.Now,
                    Status = "offen",
                }, strSB);

                v.BeginTransaction();
                // The to-do is read back by the number that Add returned, for the same clerk.
                Frist todo = Todos.Instance.Get(v, nFrNr, strSB, true);
                Console.WriteLine("To-do {0} due {1:d}: {2}{3}", todo.FrNr, todo.Datum, todo.Text, todo.Notizen);
            }
            return 0;
        }
    }
}
