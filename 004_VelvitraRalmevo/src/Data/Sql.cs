using Velvitra.Ralmevo.Dto;
using Velvitra.Ext.Data;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Velvitra.Ralmevo.Data
{

    /// <summary>
    /// Service für SQL Statements
    /// </summary>
    public class Sql
    {
        private static readonly Sql _instance = new Sql();

        /// <summary>
        /// Die Globale Instanz
        /// </summary>
        public static Sql Instance { get { return _instance; } }

        /// <summary>
        /// Private C'tor
        /// </summary>
        private Sql()
        {
        }

        /// <summary>
        /// Select für Datentransfer.
        ///  Beispiel:
        ///  <code>
        /// <![CDATA[
        ///  var result = new LinkedList<Akte>();
        ///  foreach (var row in Data.Sql.Instance.Select(v, cmd))
        ///  {
        ///     result.AddLast(new AktenTO()
        ///     {
        ///         AktenNr  = (int?)row.ElementAt(0),
        ///         Kurzname = (string)row.ElementAt(1),
        ///         Info     = (string)row.ElementAt(2),
        ///     });
        ///  }
        /// ]]>
        /// </code>
        /// </summary>
        /// <param name="v"></param>
        /// <param name="cmd"></param>
        /// <returns>bei Fehlern wird eine Exception geworfen</returns>
        public IEnumerable<IEnumerable> Select(SqlBaseEnv v, SqlCmd cmd)
        {
            var args = cmd.Params.Select((p) => { return new CmdArg(p.DbType, p.Value); }).ToArray();
            var result = new LinkedList<IEnumerable<object>>();

            // All rows are copied into the list before the reader is disposed, so callers can
            // enumerate after it closes.
            using (var rec = v.InitCmd(cmd.Cmd, args).ExecReader())
            {
                int cnt = rec.FieldCount;
                while (rec.Read())
                {
                    // A fresh array per row; reusing one would make every entry show the last row.
                    var values = new object[cnt];
                    rec.GetValues(values);
                    result.AddLast(values);
                }
            }

            return result;
        }

        /// <summary>
        /// Update, modify, delete.
        /// </summary>
        /// <param name="v"></param>
        /// <param name="cmd"></param>
        /// <returns>true wenn betroffene Zeilen != 0</returns>
        public bool Update(SqlBaseEnv v, SqlCmd cmd)
        {
            var args = cmd.Params.Select((p) => { return new CmdArg(p.DbType, p.Value); }).ToArray();
            // Zero affected rows gives false.
            return v.InitCmd(cmd.Cmd, args).ExecNonQuery() > 0;
        }

        /// <summary>
        /// Insert, insert into
        /// </summary>
        /// <param name="v"></param>
        /// <param name="cmd"></param>
        /// <returns>betroffene Zeilen</returns>
        public SqlInsertResult Insert(SqlBaseEnv v, SqlCmd cmd)
        {
            var result = new SqlInsertResult();
            
            // A next index is fetched only when both table and column are named.
            if (!string.IsNullOrEmpty(cmd.NextIndexTable) && !string.IsNullOrEmpty(cmd.NextIndexColumn))
            {
                result.NextIndex = v.NextIndex(cmd.NextIndexTable, cmd.NextIndexColumn);
            }

            // One extra slot when an index was fetched; it follows the command parameters, e.g.
            // two parameters plus index give three arguments with the index last.
            var args = new CmdArg[cmd.Params.Count() + (result.NextIndex > 0 ? 1 : 0)];
            int i = 0;
            foreach(var p in cmd.Params)
            {
               args[i++] = new CmdArg(p.DbType, p.Value);
            }
            // An index of zero or below is not passed, so the statement then gets only its own
            // parameters.
            if (result.NextIndex > 0)
            {
                args[i++] = new CmdArg(result.NextIndex);
            }

            result.Rows = v.InitCmd(cmd.Cmd, args).ExecNonQuery();
            return result;
        }
    }
}
