/*
 * Collects static helpers for working with SQLBase through the ADO.NET DbConnection and DbCommand
 * abstractions. One group builds INSERT and SELECT commands from a DataTable's columns, mapping
 * each column's CLR type to a DbType through MapSystemType and linking parameters to columns by
 * SourceColumn. Connections are opened through Connect, which retries Open once for one specific
 * error code. Catalog counts against SYSTABLES, SYSCOLUMNS, SYSINDEXES and SYSVIEWS drive the
 * exists checks and the CreateMissing helpers, which query first and run a second statement on the
 * same command only when the count calls for it. Conversion helpers turn boxed driver values into
 * int, short, decimal, bool or string, and a regex removes a password entry from connection
 * strings or exception messages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Data;
using System.Data.Common;

using System.IO;
using Gupta.SQLBase.Data;
using System.Runtime.InteropServices;
using ExternalException = System.Runtime.InteropServices.ExternalException;
using System.ServiceProcess;
using System.Linq;

#pragma warning disable CA1416

namespace Velvitra.Ext.Data
{
    /// <summary>
    /// Hilfsklasse für die Verwendung von SQLBase in C#
    /// </summary>
    [System.CLSCompliant(false)]
    public static class SqlBaseHelper
    {
        // SQLBase SQL-Zeichenketten

        // Prüfung, ob Tabelle oder View existiert
        // Verwendung: Format(strDBExistsTableTemplate, strSearch)  
        private const string strDBExistsTableTemplate = "SELECT COUNT(*) FROM SYSTABLES WHERE NAME='{0}'";

        // Prüfung, ob Tabelle / View und Spalte existieren
        // Verwendung: Format(strDBExistsColumnTemplate, strSearchTable, strSearchColumn)  
        private const string strDBExistsColumnTemplate = "SELECT COUNT(*) FROM SYSCOLUMNS WHERE TBNAME='{0}' AND NAME='{1}'";

        // Prüfung, ob Index existiert
        // Verwendung: Format(strDBExistsIndexTemplate, strSearchIdTableame, strSearch)  
        private const string strDBExistsIndexTemplate = "SELECT COUNT(*) FROM SYSINDEXES WHERE NAME='{0}_{1}'";

        // Prüfung, ob View existiert
        // Verwendung: Format(strDBExistsViewTemplate, strSearch)  
        private const string strDBExistsViewTemplate = "SELECT COUNT(*) FROM SYSVIEWS WHERE NAME='{0}'";

        // Neue View
        // Verwendung: Format(strDBCreateViewTemplate, strName, strSelect)  
        private const string strDBCreateViewTemplate = "CREATE VIEW {0} AS {1}";

        // Primary Keys
        // Verwendung: Format(strDBPrimaryKeys, strTableName)
        private const string strDBPrimaryKeys = "select COLNAME from SYSPKCONSTRAINTS where NAME = '{0}' order by PKCOLSEQNUM";

        // Hochkommas in SQL-Zeichenketten verdoppeln
        private static string Quote(string str)
        {
            // Doubles each apostrophe so a value can sit inside a single-quoted SQL literal:
            // O'Neil becomes O''Neil. A null input comes back as null through the null-conditional
            // call.
            return str?.Replace("'", "''");
        }

        /// <summary>
        /// Casts the SQLBase client's singleton factory to the ADO.NET base type; the Create
        /// helpers fall back to it when no connection is passed, so the command they return has no
        /// Connection until the caller sets one.
        /// </summary>
        public static DbProviderFactory Factory => ((DbProviderFactory)global::Gupta.SQLBase.Data.ClientFactory.Instance);
        /// <summary>
        /// Initialisiert ein Insert Command Object auf Basis einer
        /// DataTable Struktur.
        /// </summary>
        /// <param name="dt">Vorlage.</param>
        #region InitInsertCommand
        public static void InitInsertCommand(DbCommand cmd, DataTable dt, DbConnection dbConn, DbTransaction dbTrans, params string[] strExclude)
        {
            // Two builders grow side by side: strFields collects the column list and strParams the
            // matching placeholders, both in DataTable column order, so the nth field lines up
            // with the nth placeholder and the nth added parameter.
            StringBuilder strFields = new StringBuilder(1024);
            StringBuilder strParams = new StringBuilder(1024);

            // make command text
            strFields.Append("INSERT INTO ").Append(dt.TableName).Append(" (");

            foreach (DataColumn col in dt.Columns)
            {
                // Exclusion uses case-sensitive ordinal equality against each entry of strExclude;
                // omitting the argument gives an empty array that excludes nothing, but passing
                // null explicitly makes Array.FindIndex throw ArgumentNullException.
                if (Array.FindIndex<string>(strExclude, delegate (string str) { return str.Equals(col.ColumnName); }) == -1)
                {
                    // insert field
                    strFields.Append(col.ColumnName).Append(", ");
                    // Placeholders use the colon bind syntax in the SQL text, while the parameter
                    // object itself is named without the colon.
                    strParams.Append(":").Append(col.ColumnName).Append(", ");

                    // insert param
                    DbParameter param = cmd.CreateParameter();
                    param.ParameterName = col.ColumnName ?? "";
                    // The DbType comes from the column's CLR type through MapSystemType, so any
                    // type it does not list is bound as DbType.Object.
                    param.DbType = SqlBaseHelper.MapSystemType(col.DataType);
                    // SourceColumn lets a DataAdapter copy each row's value for this column into
                    // the parameter when the command serves as its InsertCommand.
                    param.SourceColumn = col.ColumnName;
                    cmd.Parameters.Add(param);
                }
            }

            char[] chsTrim = new char[] { ' ', ',' };
            // Both lists end with a comma and a space, which TrimEnd strips; for columns ID and
            // NAME on table KUNDE the text becomes INSERT INTO KUNDE (ID, NAME) VALUES (:ID,
            // :NAME).
            string strInsert = strFields.ToString().TrimEnd(chsTrim) + ") VALUES (" + strParams.ToString().TrimEnd(chsTrim) + ")";
            cmd.CommandText = strInsert;
            // Connection and transaction are assigned only when supplied, so for a null argument a
            // command the caller already bound keeps its existing value.
            if (dbConn != null)
                cmd.Connection = dbConn;
            if (dbTrans != null)
                cmd.Transaction = dbTrans;

        }
        #endregion InitInsertCommand

        /// <summary>
        /// Erzeugt ein Insert Command Object auf Basis einer
        /// DataTable Struktur.
        /// </summary>
        /// <param name="dt">Vorlage.</param>
        #region CreateInsertCommand
        [System.CLSCompliant(false)]
        public static DbCommand CreateInsertCommand(DataTable dt, DbConnection dbConn, DbTransaction dbTrans, params string[] strExclude)
        {
            // Creating the command from the connection ties it to that connection's provider;
            // without one the SQLBase factory supplies an unbound command.
            DbCommand cmd = dbConn != null ? dbConn.CreateCommand() : Factory.CreateCommand();
            InitInsertCommand(cmd, dt, dbConn, dbTrans, strExclude);
            return cmd;
        }
        #endregion CreateInsertCommand

        /// <summary>
        /// Erzeugt ein Insert Command Object auf Basis einer
        /// DataTable Struktur.
        /// </summary>
        /// <param name="dt">Vorlage.</param>
        #region CreateInsertCommand
        [System.CLSCompliant(false)]
        public static DbCommand CreateInsertCommand(DataTable dt, DbConnection dbConn, params string[] strExclude)
        {
            // Same as the four-argument form with no transaction, so cmd.Transaction is left
            // unset.
            return CreateInsertCommand(dt, dbConn, null, strExclude);
        }
        #endregion CreateInsertCommand

        /// <summary>
        /// Erzeugt ein Insert Command Object auf Basis einer
        /// DataTable Struktur.
        /// </summary>
        /// <param name="dt">Vorlage.</param>
        #region CreateInsertCommand
        [System.CLSCompliant(false)]
        public static DbCommand CreateInsertCommand(DataTable dt, params string[] strExclude)
        {
            // Neither connection nor transaction is given, so the command comes from the SQLBase
            // factory and needs a Connection before it can execute.
            return CreateInsertCommand(dt, null, null, strExclude);
        }
        #endregion CreateInsertCommand

        /// <summary>
        /// Erzeugt ein Select Command Object auf Basis einer
        /// DataTable Struktur.
        /// </summary>
        /// <param name="dt">Vorlage für den Result Set.</param>
        /// <param name="strWhereClause">Where-Klausel.</param>
        #region CreateSelectCommand
        [System.CLSCompliant(false)]
        public static DbCommand CreateSelectCommand(DataTable dt, DbConnection dbConn, DbTransaction dbTrans, String strWhereClause, string[] strWhereParamCols, params string[] strExclude)
        {
            // Mirrors CreateInsertCommand: the connection creates the command when present,
            // otherwise the SQLBase factory does.
            DbCommand cmd = dbConn != null ? dbConn.CreateCommand() : Factory.CreateCommand();
            InitSelectCommand(cmd, dt, dbConn, dbTrans, strWhereClause, strWhereParamCols, strExclude);
            return cmd;
        }

        [System.CLSCompliant(false)]
        public static void InitSelectCommand(DbCommand cmd, DataTable dt, DbConnection dbConn, DbTransaction dbTrans, String strWhereClause, string[] strWhereParamCols, params string[] strExclude)
        {
            // StringBuilder bilden
            char[] chsTrim = new char[] { ' ', ',' };
            StringBuilder strSelect = new StringBuilder(1024);
            strSelect.Append("SELECT ");

            foreach (DataColumn col in dt.Columns)
            {
                // Unlike the insert builder, a null strExclude is accepted here and then every
                // column is selected.
                if ((strExclude == null || Array.FindIndex<string>(strExclude, delegate (string str) { return str.Equals(col.ColumnName); }) == -1))
                {
                    // Ausdruck einfügen
                    strSelect.Append(col.ColumnName).Append(", ");
                }
            }
            // letztes Komma entfernen
            strSelect.Length -= 2;

            // Where-Klausel anhängen
            strSelect.Append(" FROM ").Append(dt.TableName);
            // Parameters are created only when a WHERE clause is given, so strWhereParamCols
            // without a clause is ignored; the clause is appended verbatim. Example: table KUNDE
            // with ID and NAME, clause ID = :ID and param column ID gives SELECT ID, NAME FROM
            // KUNDE WHERE ID = :ID with one parameter named ID.
            if (!string.IsNullOrEmpty(strWhereClause))
            {
                strSelect.Append(" WHERE ").Append(strWhereClause);
                if (strWhereParamCols != null)
                {
                    // Parameter
                    foreach (String str in strWhereParamCols)
                    {
                        // The DataColumnCollection string indexer returns null for an unknown
                        // name, which becomes an ArgumentException naming that column before any
                        // parameter is added for it.
                        DataColumn col = dt.Columns[str];
                        if (col == null)
                            throw new ArgumentException("Ungültiger Spaltenname: " + str);
                        DbParameter param = cmd.CreateParameter();
                        param.ParameterName = col.ColumnName;
                        param.DbType = SqlBaseHelper.MapSystemType(col.DataType);
                        cmd.Parameters.Add(param);
                        // SourceColumn records which DataTable column the parameter belongs to,
                        // matching how the insert builder links its parameters.
                        param.SourceColumn = col.ColumnName;
                    }
                }
            }

            // cmd anlegen
            cmd.CommandText = strSelect.ToString();
            if (dbConn != null)
                cmd.Connection = dbConn;
            if (dbTrans != null)
                cmd.Transaction = dbTrans;
        }
        #endregion CreateSelectCommand

        /// <summary>
        /// Erzeugt ein Select Command Object auf Basis einer
        /// DataTable Struktur.
        /// </summary>
        /// <param name="dt">Vorlage für den Result Set.</param>
        /// <param name="strWhereClause">Where-Klausel.</param>
        #region CreateSelectCommand
        [System.CLSCompliant(false)]
        public static DbCommand CreateSelectCommand(DataTable dt, DbConnection dbConn, String strWhereClause, string[] strWhereParamCols, params string[] strExclude)
        {
            return CreateSelectCommand(dt, dbConn, null, strWhereClause, strWhereParamCols, strExclude);
        }
        #endregion CreateSelectCommand

        /// <summary>
        /// Erzeugt ein Select Command Object auf Basis einer
        /// DataTable Struktur.
        /// </summary>
        /// <param name="dt">Vorlage für den Result Set.</param>
        /// <param name="strWhereClause">Where-Klausel.</param>
        #region CreateSelectCommand
        [System.CLSCompliant(false)]
        public static DbCommand CreateSelectCommand(DataTable dt, String strWhereClause, string[] strWhereParamCols, params string[] strExclude)
        {
            // No connection or transaction is passed, so the SQLBase factory supplies an unbound
            // command.
            return CreateSelectCommand(dt, null, null, strWhereClause, strWhereParamCols, strExclude);
        }
        #endregion CreateSelectCommand

        /// <summary>
        /// Mappt einen Systemtyp auf den äquivalenten DbType.
        /// </summary>
        /// <param name="t">Systemtyp</param>
        /// <returns>Bester DbType</returns>
        #region MapSystemType
        public static DbType MapSystemType(Type t)
        {
            // Each check compares the Type exactly and in sequence, so related types do not match:
            // typeof(long), typeof(bool), typeof(double) and typeof(int?) all fall through to
            // DbType.Object.
            if (t == typeof(DateTime))
            {
                return DbType.DateTime;
            }
            if (t == typeof(Int16))
            {
                return DbType.Int16;
            }
            if (t == typeof(Int32))
            {
                return DbType.Int32;
            }
            // Among unsigned types only the 32-bit one is mapped; ushort and ulong reach the
            // Object fallback.
            if (t == typeof(uint))
            {
                return DbType.UInt32;
            }
            if (t == typeof(decimal))
            {
                return DbType.Decimal;
            }
            if (t == typeof(string))
            {
                return DbType.String;
            }
            if (t == typeof(byte[]))
            {
                return DbType.Binary;
            }
            if (t == typeof(TimeSpan))
            {
                return DbType.Time;
            }
            return DbType.Object;
        }
        #endregion MapSystemType

        /// <summary>
        /// Erstellt und öffnet eine neue Datenbankverbindung.
        /// </summary>
        /// <param name="strConn">Connection String</param>
        #region CreateAndOpenConnection
        [System.CLSCompliant(false)]
        public static DbConnection CreateAndOpenConnection(string strConn)
        {
            // Neues Verbindungsobjekt auf Basis des Connection-Strings erzeugen.
            DbConnection dbConn = ClientFactory.Instance.CreateConnection();
            // The connection string is assigned before opening; if Connect throws, the new
            // connection is disposed before the exception is rethrown, so no connection object
            // leaks on that path.
            dbConn.ConnectionString = strConn;

            // Datenbankverbindung öffnen
            try
            {
                // Connect swallows SocketException, so this method can return a connection that is
                // still closed; callers that need it open have to check its State.
                Connect(dbConn);
            }
            catch
            {
                dbConn.Dispose();
                throw;
            }

            return dbConn;
        }
        #endregion CreateAndOpenConnection

        /// <summary>
        /// Öffnet eine Datenbankverbindung ggf. über einen Start der Datenbank.
        /// </summary>
        /// <param name="dbConn">Datenbankverbindung</param>
        #region Connect
        [System.CLSCompliant(false)]
        public static void Connect(DbConnection dbConn)
        {
            // A null argument is rejected up front instead of surfacing as a
            // NullReferenceException from Open.
            if (dbConn == null)
            {
                throw new ArgumentNullException("dbConn");
            }
            // Exception types other than the two caught below are not handled and reach the caller
            // directly.
            try
            {
                // Datenbankverbindung öffnen
                dbConn.Open();
            }
            catch (SQLBaseException sqlEx)
            {
                // ErrorCode is read through the ExternalException type; only code 0 triggers one
                // more Open, and any exception from that second attempt goes to the caller
                // unchanged.
                if (((ExternalException)sqlEx).ErrorCode == 0)
                {
                    // Datenbank ist nicht gestartet, dann erneut versuchen
                    dbConn.Open();
                }
                else
                {
                    // andere Fehler wieder hochreichen
                    throw;
                }
            }
            catch (SocketException)
            {
                // Verbindung kann möglicherweise später refreshed werden.
            }
        }
        #endregion Connect

        #region Helper
        /// <summary>
        /// Extension method that unboxes the usual numeric driver types to int; the is-tests need
        /// the exact boxed type, so a boxed long, double or string ends in InvalidCastException,
        /// and a null argument reaches o.GetType() and throws NullReferenceException.
        /// </summary>
        public static int ToInt(this object o)
        {
            if (o is int)
            {
                return (int)o;
            }
            else if (o is short)
            {
                return (short)o;
            }
            else if (o is decimal)
            {
                // The explicit decimal-to-int conversion truncates toward zero, so 3.9m gives 3
                // and -3.9m gives -3, and it throws OverflowException outside the int range.
                return (int)(decimal)o;
            }
            else if (o is float)
            {
                // The float conversion also truncates, so 2.7f gives 2; for NaN or values outside
                // the int range the result is unspecified in an unchecked context.
                return (int)(float)o;
            }
            else if (o.GetType() == typeof(DBNull))
            {
                // DBNull counts as 0, so a NULL column and a stored zero give the same result.
                return 0;
            }
            throw new InvalidCastException(string.Format("Could not cast {0} to integer.", o.GetType().ToString()));
        }

        /// <summary>
        /// Same shape as ToInt, but not an extension method; it narrows int, decimal and float to
        /// short.
        /// </summary>
        public static short ToShort(object o)
        {
            if (o is short)
            {
                return (short)o;
            }
            else if (o is int)
            {
                // Narrowing int to short wraps in an unchecked context: 70000 becomes 4464, which
                // is 70000 minus 65536.
                return (short)(int)o;
            }
            else if (o is decimal)
            {
                // The decimal path truncates as well but throws OverflowException outside the
                // range -32768 to 32767 instead of wrapping.
                return (short)(decimal)o;
            }
            else if (o is float)
            {
                return (short)(float)o;
            }
            else if (o.GetType() == typeof(DBNull))
            {
                return 0;
            }
            throw new InvalidCastException(string.Format("Could not cast {0} to short.", o.GetType().ToString()));
        }

        /// <summary>
        /// Widens short, int and float to decimal; every short and int value converts exactly.
        /// </summary>
        public static decimal ToDecimal(object o)
        {
            if (o is decimal)
            {
                return (decimal)o;
            }
            else if (o is short)
            {
                return (decimal)(short)o;
            }
            else if (o is int)
            {
                return (decimal)(int)o;
            }
            else if (o is float)
            {
                // The float conversion throws OverflowException for NaN, infinity or magnitudes
                // beyond decimal's range, and keeps at most seven significant digits of the float.
                return (decimal)(float)o;
            }
            else if (o.GetType() == typeof(DBNull))
            {
                return 0;
            }
            // A boxed double or long is not among the accepted types and ends up here.
            throw new InvalidCastException(string.Format("Could not cast {0} to decimal.", o.GetType().ToString()));
        }

        /// <summary>
        /// Any non-zero number counts as true, so -1 and 0.5f both give true; DBNull gives false,
        /// and a boxed bool is not accepted and throws InvalidCastException.
        /// </summary>
        public static bool ToBool(object o)
        {
            if (o is short)
            {
                return ((short)o != 0);
            }
            else if (o is int)
            {
                return ((int)o != 0);
            }
            else if (o is decimal)
            {
                return (decimal)o != 0;
            }
            else if (o is float)
            {
                return (float)o != 0;
            }
            else if (o.GetType() == typeof(DBNull))
            {
                return false;
            }
            throw new InvalidCastException(string.Format("Could not cast {0} to bool.", o.GetType().ToString()));
        }

        /// <summary>
        /// Accepts only string or char[]; numbers are not formatted and throw InvalidCastException.
        /// </summary>
        public static string ToString(object o)
        {
            if (o is string)
            {
                return (string)o;
            }
            else if (o is char[])
            {
                return new string((char[])o);
            }
            else if (o.GetType() == typeof(DBNull))
            {
                // DBNull maps to null here, unlike the numeric helpers which map it to zero, so
                // callers have to handle a null result.
                return null;
            }
            throw new InvalidCastException(string.Format("Could not cast {0} to string.", o.GetType().ToString()));
        }
        #endregion Helper

        /// <summary>
        /// Liefert den nächste gültigen Schlüsselindex.
        /// </summary>
        /// <param name="dbConn">Datenbankverbindung.</param>
        /// <param name="strTable">Tabellenname.</param>
        /// <param name="strColumn">Spaltenname.</param>
        /// <returns></returns>
        #region NextIndex
        [System.CLSCompliant(false)]
        public static int NextIndex(DbConnection dbConn, string strTable, string strColumn, bool bUseNextNumberTable)
        {
            // @nullvalue(max(...), 0) turns the result for an empty table into 0, so the first
            // index handed out is 1; with a current maximum of 41 the result is 42.
            const string strSqlMax =
                "select (@nullvalue(max({1}), 0)) from {0}";

            string strCmd;
            int iNextIndex;
            if (!bUseNextNumberTable)
            {
                strCmd = string.Format(strSqlMax, strTable, strColumn);
                using (DbCommand cmd = dbConn.CreateCommand())
                {
                    cmd.CommandText = strCmd;
                    // ToInt accepts the int, short, decimal or float boxed by the driver for the
                    // aggregate, and one is added to get the next free value.
                    iNextIndex = ToInt(cmd.ExecuteScalar()) + 1;
                }
            }
            else
            {
                // update NEXTNUMBER
                using (DbCommand cmd = dbConn.CreateCommand())
                {
                    // The counter row is incremented before it is read, so the value returned is
                    // the new one: a stored WERT of 41 becomes 42 and 42 is returned.
                    cmd.CommandText = string.Format("update NEXTNUMBER set WERT=WERT+1 where TBNAME='{0}'", Quote(strTable));
                    cmd.ExecuteNonQuery();
                }

                // select index
                using (DbCommand cmd = dbConn.CreateCommand())
                {
                    // The read uses the same TBNAME filter with the quoted table name, so it sees
                    // the row that was just updated on this connection.
                    cmd.CommandText = string.Format("select WERT from NEXTNUMBER where TBNAME='{0}'", Quote(strTable));
                    iNextIndex = ToInt(cmd.ExecuteScalar());
                }
            }
            return iNextIndex;
        }
        #endregion NextIndex

        /// <summary>
        /// Liefert den nächste gültigen Schlüsselindex.
        /// </summary>
        /// <param name="dbConn">Datenbankverbindung.</param>
        /// <param name="strTable">Tabellenname.</param>
        /// <param name="strColumn">Spaltenname.</param>
        /// <returns></returns>
        #region NextIndex
        [System.CLSCompliant(false)]
        public static int NextIndex(DbConnection dbConn, string strTable, string strColumn)
        {
            // Defaults to the MAX-plus-one query on the table itself rather than the NEXTNUMBER
            // counter row.
            return NextIndex(dbConn, strTable, strColumn, false);
        }
        #endregion NextIndex

        #region TableExists
        [System.CLSCompliant(false)]
        public static bool TableExists(DbConnection dbConn, string strTable)
        {
            // Counts SYSTABLES rows with the quoted name; the unboxing cast needs the driver to
            // return a boxed int and throws InvalidCastException for any other type, and any
            // positive count means the name exists.
            using (DbCommand cmd = dbConn.CreateCommand())
            {
                cmd.CommandText = String.Format(strDBExistsTableTemplate, Quote(strTable));
                int iCount = (int)cmd.ExecuteScalar();
                return iCount > 0;
            }
        }
        #endregion TableExists

        #region TableExists
        [System.CLSCompliant(false)]
        public static bool TableExists(DbConnection dbConn, DbTransaction dbTrans, string strTable)
        {
            using (DbCommand cmd = dbConn.CreateCommand())
            {
                // Setting Transaction lets the lookup run inside the caller's open transaction on
                // the same connection.
                cmd.Transaction = dbTrans;
                cmd.CommandText = String.Format(strDBExistsTableTemplate, Quote(strTable));
                int iCount = (int)cmd.ExecuteScalar();
                return iCount > 0;
            }
        }
        #endregion TableExists

        #region GetPrimaryKeys
        [System.CLSCompliant(false)]
        public static string[] GetPrimaryKeys(DbConnection dbConn, string strTable)
        {
            // Reads the key columns ordered by PKCOLSEQNUM, so a composite key keeps its sequence:
            // a key on MANDANT then NR returns those two names in that order, and a table without
            // a primary key yields an empty array.
            using (DbCommand cmd = dbConn.CreateCommand())
            {
                cmd.CommandText = String.Format(strDBPrimaryKeys, Quote(strTable));

                List<string> lstKeys = new List<string>();
                using (DbDataReader rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        lstKeys.Add(rd.GetString(0));
                    }
                }

                return lstKeys.ToArray();
            }
        }
        #endregion

        #region ColumnExists
        [System.CLSCompliant(false)]
        public static bool ColumnExists(DbConnection dbConn, string strTable, string strColumn)
        {
            // Both table and column names are quoted for the literals; a positive SYSCOLUMNS count
            // means the column exists under that table name.
            using (DbCommand cmd = dbConn.CreateCommand())
            {
                cmd.CommandText = String.Format(strDBExistsColumnTemplate, Quote(strTable), Quote(strColumn));
                int iCount = (int)cmd.ExecuteScalar();
                return iCount > 0;
            }
        }
        #endregion ColumnExists

        #region ColumnExists
        [System.CLSCompliant(false)]
        public static bool ColumnExists(DbConnection dbConn, DbTransaction dbTrans, string strTable, string strColumn)
        {
            using (DbCommand cmd = dbConn.CreateCommand())
            {
                cmd.Transaction = dbTrans;
                cmd.CommandText = String.Format(strDBExistsColumnTemplate, Quote(strTable), Quote(strColumn));
                int iCount = (int)cmd.ExecuteScalar();
                return iCount > 0;
            }
        }
        #endregion ColumnExists

        #region CreateMissingColumn
        [System.CLSCompliant(false)]
        public static void CreateMissingColumn(DbConnection dbConn, String strTable, string strColumn, string strType)
        {
            // One command serves the check and the ALTER: the catalog count runs first and the
            // ALTER only when it is 0, so repeated calls leave an existing column alone.
            using (DbCommand cmd = dbConn.CreateCommand())
            {
                cmd.CommandText = String.Format(strDBExistsColumnTemplate, Quote(strTable), Quote(strColumn));
                int iCount = (int)cmd.ExecuteScalar();
                if (iCount == 0) // Spalte nicht vorhanden
                {
                    // strType is inserted verbatim: table KUNDE, column PLZ and type varchar(10)
                    // give alter table KUNDE add PLZ varchar(10).
                    cmd.CommandText = String.Format("alter table {0} add {1} {2}", strTable, strColumn, strType);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion CreateMissingColumn

        #region CreateMissingColumn
        [System.CLSCompliant(false)]
        public static void CreateMissingColumn(DbConnection dbConn, DbTransaction dbTrans, String strTable, string strColumn, string strType)
        {
            using (DbCommand cmd = dbConn.CreateCommand())
            {
                // The transaction set once on the command covers both the check and the ALTER.
                cmd.Transaction = dbTrans;
                cmd.CommandText = String.Format(strDBExistsColumnTemplate, Quote(strTable), Quote(strColumn));
                int iCount = (int)cmd.ExecuteScalar();
                if (iCount == 0) // Spalte nicht vorhanden
                {
                    cmd.CommandText = String.Format("alter table {0} add {1} {2}", strTable, strColumn, strType);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion CreateMissingColumn

        #region CreateMissingIndex
        [System.CLSCompliant(false)]
        public static void CreateMissingIndex(DbConnection dbConn, string strName, String strTable, string strColumn)
        {
            CreateMissingIndex(dbConn, strName, strTable, strColumn, false);
        }
        #endregion CreateMissingIndex

        #region CreateMissingIndex
        [System.CLSCompliant(false)]
        public static void CreateMissingIndex(DbConnection dbConn, string strName, String strTable, string strColumn, bool bUnique)
        {
            // The index is only created when the column count is exactly 1; when the column is
            // missing the method returns without any change and without an error.
            using (DbCommand cmd = dbConn.CreateCommand())
            {
                cmd.CommandText = String.Format(strDBExistsColumnTemplate, Quote(strTable), Quote(strColumn));
                int iCountColumn = (int)cmd.ExecuteScalar();
                if (iCountColumn == 1) // Spalte vorhanden
                {
                    // The catalog name is table and index name joined by an underscore, the same
                    // name the create statement uses: table KUNDE and name IX1 are looked up as
                    // KUNDE_IX1.
                    cmd.CommandText = String.Format(strDBExistsIndexTemplate, Quote(strTable), Quote(strName));
                    int iCountIndex = (int)cmd.ExecuteScalar();
                    if (iCountIndex == 0) // Index nicht vorhanden
                    {
                        string uniq = String.Empty;
                        if (bUnique)
                        {
                            uniq = " unique";
                        }
                        // The arguments are not in placeholder order, and {2}_{1} puts the table
                        // first, so with bUnique true this gives create unique index KUNDE_IX1 on
                        // KUNDE (NR).
                        cmd.CommandText = String.Format("create{0} index {2}_{1} on {2} ({3})", uniq, strName, strTable, strColumn);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }
        #endregion CreateMissingIndex

        #region CreateMissingIndex
        [System.CLSCompliant(false)]
        public static void CreateMissingIndex(DbConnection dbConn, DbTransaction dbTrans, string strName, String strTable, string strColumn, bool bUnique)
        {
            using (DbCommand cmd = dbConn.CreateCommand())
            {
                // Both catalog queries and the CREATE INDEX run under the caller's transaction
                // because it is set on the shared command.
                cmd.Transaction = dbTrans;
                cmd.CommandText = String.Format(strDBExistsColumnTemplate, Quote(strTable), Quote(strColumn));
                int iCountColumn = (int)cmd.ExecuteScalar();
                if (iCountColumn == 1) // Spalte vorhanden
                {
                    cmd.CommandText = String.Format(strDBExistsIndexTemplate, Quote(strTable), Quote(strName));
                    int iCountIndex = (int)cmd.ExecuteScalar();
                    if (iCountIndex == 0) // Index nicht vorhanden
                    {
                        string uniq = String.Empty;
                        if (bUnique)
                        {
                            uniq = " unique";
                        }
                        cmd.CommandText = String.Format("create{0} index {2}_{1} on {2} ({3})", uniq, strName, strTable, strColumn);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }
        #endregion CreateMissingIndex

        #region CreateMissingView
        [System.CLSCompliant(false)]
        public static bool CreateMissingView(DbConnection dbConn, string strName, string strSelect)
        {
            // Checks SYSVIEWS by quoted name and only then runs CREATE VIEW, appending strSelect
            // verbatim as the view body.
            using (DbCommand cmd = dbConn.CreateCommand())
            {
                cmd.CommandText = String.Format(strDBExistsViewTemplate, Quote(strName));
                int iCount = (int)cmd.ExecuteScalar();
                if (iCount == 0) // View nicht vorhanden
                {
                    cmd.CommandText = String.Format(strDBCreateViewTemplate, strName, strSelect);
                    // True requires the driver to report a positive count for CREATE VIEW; an
                    // existing view returns false without anything being executed.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            return false;
        }
        #endregion CreateMissingView

        #region CreateMissingView
        [System.CLSCompliant(false)]
        public static bool CreateMissingView(DbConnection dbConn, DbTransaction dbTrans, string strName, string strSelect)
        {
            using (DbCommand cmd = dbConn.CreateCommand())
            {
                cmd.Transaction = dbTrans;
                cmd.CommandText = String.Format(strDBExistsViewTemplate, Quote(strName));
                int iCount = (int)cmd.ExecuteScalar();
                if (iCount == 0) // View nicht vorhanden
                {
                    cmd.CommandText = String.Format(strDBCreateViewTemplate, strName, strSelect);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
            return false;
        }
        #endregion CreateMissingView

        #region CreateMissingTable
        [System.CLSCompliant(false)]
        public static bool CreateMissingTable(DbConnection dbConn, DbTransaction dbTrans, string strName)
        {
            // When SYSTABLES already has the name, false is returned without a second statement;
            // otherwise the result is whether ExecuteNonQuery on the same command reports a
            // positive count.
            using (DbCommand cmd = dbConn.CreateCommand())
            {
                cmd.Transaction = dbTrans;
                cmd.CommandText = String.Format(strDBExistsTableTemplate, Quote(strName));
                if ((int)cmd.ExecuteScalar() == 0)
                {
                    return (cmd.ExecuteNonQuery() > 0);
                }
            }
            return false;
        }
        #endregion CreateMissingTable

        #region AddParameter
        /// <summary>
        /// DbType is assigned only when supplied, otherwise the parameter keeps whatever type the
        /// provider derives or defaults to; the parameter is returned so the caller can still
        /// adjust Direction, Size or Value.
        /// </summary>
        public static DbParameter AddParameter(DbCommand cmd, String strName, Object oValue, DbType? dbType)
        {
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = strName;
            p.Value = oValue;
            if (dbType != null)
            {
                p.DbType = (DbType)dbType;
            }
            cmd.Parameters.Add(p);
            return p;
        }
        #endregion AddParameter

        #region AddParameter
        public static DbParameter AddParameter(DbCommand cmd, String strName, Object oValue)
        {
            return AddParameter(cmd, strName, oValue, null);
        }
        #endregion AddParameter

        #region CreateCommand
        public static DbCommand CreateCommand(DbConnection conn, String strCmdText, DbTransaction dbTrans)
        {
            DbCommand cmd = conn.CreateCommand();
            // A null or empty text leaves CommandText unset for the caller to assign later, and
            // the transaction is likewise assigned only when given.
            if (!string.IsNullOrEmpty(strCmdText))
            {
                cmd.CommandText = strCmdText;
            }
            if (dbTrans != null)
            {
                cmd.Transaction = dbTrans;
            }
            return cmd;
        }
        #endregion CreateCommand

        #region CreateCommand
        public static DbCommand CreateCommand(DbConnection conn, String strCmdText)
        {
            return CreateCommand(conn, strCmdText, null);
        }
        #endregion CreateCommand

        #region Convert
        // SQLBase BLOB Support
        private static readonly Encoding _encWindows = Encoding.GetEncoding(1252); 

        /// <summary>
        /// Decodes BLOB bytes with the Windows-1252 code page, one byte per character; null data
        /// gives an empty string rather than null.
        /// </summary>
        public static string Convert(byte[] data)
        {
            if (data == null)
                return string.Empty;

            return _encWindows.GetString(data);
        }

        /// <summary>
        /// The reverse direction: null or empty text gives a zero-length array, so an empty value
        /// goes back and forth as empty rather than null.
        /// </summary>
        public static byte[] Convert(string str)
        {
            if (string.IsNullOrEmpty(str))
                return new byte[0];

            return _encWindows.GetBytes(str);
        }
        #endregion

        #region InitPath
        /// <summary>
        /// Prepends the entry assembly's directory to PATH for the current process only: with
        /// directory C:\App and PATH X the new value is C:\App;X.
        /// </summary>
        [Obsolete]
        public static void InitPath()
        {
            // Aktuelles Verzeichnis auslesen
            string strCurDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Aktuellen PATH auslesen
            string strPath = Environment.GetEnvironmentVariable("PATH");

            // Aktuelles Verzeichnis an PATH anhängen
            StringBuilder newPath = new StringBuilder(strCurDir, strCurDir.Length + 1 + strPath.Length);
            newPath.Append(";").Append(strPath);

            // PATH in der Umgebung setzen
            Environment.SetEnvironmentVariable("PATH", newPath.ToString());
        }
        #endregion InitPath

        
        #region  MsgFilter
        
        /// <summary>
        /// Matches the keyword Password in any case, optional spaces around the equals sign, and
        /// everything up to the next semicolon, which stays in the text.
        /// </summary>
        private static readonly Regex _rePassword = new Regex(@"Password\s*=\s*[^;]+", RegexOptions.IgnoreCase);

        /// <summary>
        /// Extension method so an exception message can be passed on without the password entry of
        /// any connection string it contains.
        /// </summary>
        public static string FilterExMsg(this DbException ex)
        {
            return FilterConnString(ex.Message);
        }
        public static string FilterConnString(string strConn)
        {
            Match m = _rePassword.Match(strConn);
            // Group 0 always exists, so Success decides; the first match is cut out and the rest
            // kept: Data Source=db;Password=abc;User=u becomes Data Source=db;;User=u.
            if (m.Groups.Count > 0 && m.Groups[0].Success)
            {
                Group g = m.Groups[0];
                return strConn.Substring(0, g.Index) + strConn.Substring( g.Index + g.Length);
            }
            return strConn; // nicht gefunden, unverändert zurück
        }
        #endregion MsgFilter

        /// <summary>
        /// Wraps a null command in the library's command extensions and returns the list of
        /// databases that extension reports.
        /// </summary>
        public static List<string> GetDatabases()
        {
            return new SQLBaseCommandExtensions((SQLBaseCommand)null).SqlGetDatabasesForServer("");
        }
    }
}
