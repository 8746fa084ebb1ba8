/*
 * Wraps one SQLBase connection, one current transaction and one reusable command in a disposable
 * session object. The constructor builds a connection string, either from a database name put into
 * a template or from a string the caller supplies. It may add an INI path taken from the SQLBASE
 * environment variable, then opens the connection and starts a transaction. Callers set up the
 * shared command through InitCmd, SetCmdText or the parameter indexers and run it with the Exec
 * methods; when the error code is 135, these reopen the connection, start a fresh transaction and
 * retry once. The Dapper-based Query and Execute methods run separate SQL on the same connection
 * inside whatever transaction is current, and Dispose rolls back a transaction still open.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Gupta.SQLBase.Data;
using Utils = Velvitra.Ext.Utils.Utils;
using System.Text.RegularExpressions;
using System.Data;
using Dapper;
using System.Threading;
using Velvitra.Ext.Utils;

namespace Velvitra.Ext.Data {

    public class SqlBaseEnv: IDisposable {
        /// <summary>
        /// The callback receives the current row; bReset is true only for the first row of a retry,
        /// so rows gathered before the failure can be dropped, and returning false stops reading.
        /// </summary>
        public delegate bool ReaderDelegate(IDataRecord rec, bool bReset);

        /// <summary>
        /// Set once in Init and only cleared by Dispose; Reopen closes and reopens this same object
        /// rather than replacing it.
        /// </summary>
        private DbConnection _conn;
        /// <summary>
        /// Null after Commit, Rollback or ClearTransaction until BeginTransaction or Reopen starts
        /// a new one.
        /// </summary>
        private DbTransaction _trans;
        /// <summary>
        /// Shared by the Exec methods, the indexers and the helpers, so setting its text or
        /// parameters affects whichever of those runs next.
        /// </summary>
        private DbCommand _cmd;

        public DbCommand Cmd => _cmd;
        public DbTransaction Trans => _trans;

        public bool HasTransaction => _trans != null;
        public DbConnection Conn => _conn;

        /// <summary>
        /// Throws InvalidOperationException once Dispose has nulled the shared command.
        /// </summary>
        public DbParameter this[int i] {
            get {
                if (_cmd == null) {
                    throw new InvalidOperationException("Env has no command");
                }
                return _cmd.Parameters[i];
            }
        }

        public DbParameter this[string strName]  {
            get {
                if (_cmd == null) {
                    throw new InvalidOperationException("Env has no command");
                }
                return _cmd.Parameters[strName];
            }
        }

        /// <summary>
        /// Init replaces $SRC$ with the database name when no full connection string is given.
        /// </summary>
        private const string _strDBConnTempl = "Initial Catalog=$SRC$; User=sysadm; Password=PASSWORD_PLACEHOLDER; IsolationLevel=RL;";
        
        /// <summary>
        /// Built once per process, for example SQLBASE=C:\SQLBase gives "INI=C:\SQLBase\sql.ini;";
        /// null when the variable is unset or empty.
        /// </summary>
        private static readonly string _strSqlConnIniParam;
        private static readonly  Regex _regExIni;
        private static readonly  Regex _regExLegacySearch;

        static SqlBaseEnv() {
            // Matches an "ini=" key only at the start or right after a semicolon,
            // case-insensitively, so "Initial Catalog=X" does not count because "ini" is followed
            // by "tial".
            _regExIni = new Regex(@"(^|;)\s*ini(\s*|)=", RegexOptions.IgnoreCase);
            // Captures only the literal true or false, so the TryParse in Init never sees another
            // value.
            _regExLegacySearch = new Regex(@"(?:^|;)(?:\s*|)uselegacysearch(?:\s*|)=(?:\s*|)(false|true)", RegexOptions.IgnoreCase);

            string _strSqlDir = Environment.GetEnvironmentVariable("SQLBASE");

            if (!string.IsNullOrEmpty(_strSqlDir)) {
                _strSqlConnIniParam = "INI=" + System.IO.Path.Combine(_strSqlDir, "sql.ini") + ";";
            } else {
                _strSqlConnIniParam = null;
            }

        }

        public SqlBaseEnv(string strDatabase) {
            Init(strDatabase, false);
        }

        public SqlBaseEnv(string strInit, bool bConnString) {
            Init(strInit, bConnString);
        }

        public static IEnumerable<string> GetDatabases() {
            return SqlBaseHelper.GetDatabases();
        }

        /// <summary>
        /// Trace: with SQLBASE set, the string "Initial Catalog=DB1" gets no uselegacysearch or ini
        /// key, so it becomes "Initial Catalog=DB1;INI=...sql.ini;". With "uselegacysearch=false"
        /// in it, nothing is appended, and that key stays in the string handed to the driver.
        /// </summary>
        private void Init(string strInit, bool bConnString) {
            StringBuilder connString = new StringBuilder(512);
            Match matchLegacySearch = _regExLegacySearch.Match(strInit);
            // Defaults to true when the key is absent, so the INI path is appended unless the
            // caller turns it off.
            bool bIsLegacySearch = true;

            if (matchLegacySearch.Success) {
                _ = bool.TryParse(matchLegacySearch.Groups[1].Value.ToLower(), out bIsLegacySearch);
            }

            bool bIsExplicitIni = true;

            if (bConnString) {
                connString.Append(strInit);

                if (!string.IsNullOrEmpty(_strSqlConnIniParam)) {
                    // When SQLBASE is unset this stays true, but the check below needs the INI
                    // parameter anyway, so nothing is appended in that case.
                    bIsExplicitIni = _regExIni.IsMatch(strInit);
                }

            } else {
                connString.Append(_strDBConnTempl.Replace("$SRC$", strInit));
                // A bare database name never counts as naming an INI file.
                bIsExplicitIni = false;
            }

            if (bIsLegacySearch && !bIsExplicitIni && !string.IsNullOrEmpty(_strSqlConnIniParam)) { 
                // Adds a separator so the INI key is not glued onto the caller's last value.
                if (!connString.ToString().EndsWith(";")) {
                    connString.Append(';');
                }
                connString.Append(_strSqlConnIniParam);
            }

            // If Open or BeginTransaction fails, the connection is disposed below and the
            // exception rethrown, so no half-built object is left behind.
            _conn = SqlBaseHelper.Factory.CreateConnection();
            try {
                _conn.ConnectionString = connString.ToString();
                _conn.Open();
                _trans = _conn.BeginTransaction();
            } catch {
                // The caller gets no object to dispose, so the connection is disposed here.
                _conn.Dispose();
                throw;
            }

            // The shared command exists only after the connection opened and the first transaction
            // started.
            _cmd = _conn.CreateCommand();
        }

        /// <summary>
        /// The adapter uses the shared command as its select command, so later changes to that
        /// command also change what the adapter selects.
        /// </summary>
        public DbDataAdapter CreateDataAdapter() {
            DbDataAdapter da = SqlBaseHelper.Factory.CreateDataAdapter();
            da.SelectCommand = Cmd;
            return da;
        }

        public DbDataAdapter CreateDataAdapter(DbCommand cmdSel) {
            DbDataAdapter da = SqlBaseHelper.Factory.CreateDataAdapter();
            da.SelectCommand = cmdSel;
            return da;
        }

        /// <summary>
        /// Returns this for chaining and throws when no transaction is current. After this call,
        /// Exec methods run with no current transaction until BeginTransaction is called.
        /// </summary>
        public SqlBaseEnv Commit() {
            if (_trans != null) {
                _trans.Commit();
                _trans.Dispose();
                _trans = null;

                return this;
            } else {
                throw new InvalidOperationException("No transaction to commit.");
            }
        }

        public SqlBaseEnv Rollback() {
            if (_trans != null) {
                _trans.Rollback();
                _trans.Dispose();
                _trans = null;

                return this;
            } else {
                throw new InvalidOperationException("No transaction to rollback.");
            }
        }

        /// <summary>
        /// Disposes the transaction without calling Commit or Rollback and unbinds the shared
        /// command from it; does nothing when no transaction is current.
        /// </summary>
        public SqlBaseEnv ClearTransaction() {
            if (_trans != null) {
                _trans.Dispose();
                _trans = null;
                if (_conn != null) { 
                    _cmd.Transaction = null;
                }
            }
            return this;
        }

        /// <summary>
        /// Throws if a transaction is already current. On an IOException or SocketException the
        /// connection is reopened instead, and Reopen starts the transaction itself, so a
        /// transaction is current after either path. Other exceptions propagate.
        /// </summary>
        public SqlBaseEnv BeginTransaction() {
            if (_trans != null) {
                throw new InvalidOperationException("A transaction is already in progress.");
            }

            bool bReopen = false;

            try {
                _trans = _conn.BeginTransaction();
            } catch (System.IO.IOException) {
                //no logging in Ext layer
                bReopen = true;
            } catch (System.Net.Sockets.SocketException) {
                //no logging in Ext layer
                bReopen = true;
            }

            if (bReopen) {
                Reopen();
            }


            return this;
        }

        /// <summary>
        /// When the first attempt hits an IOException or SocketException, the transaction Reopen
        /// starts uses the provider's default isolation level, not il.
        /// </summary>
        public SqlBaseEnv BeginTransaction(IsolationLevel il) {
            if (_trans != null) {
                throw new InvalidOperationException("A transaction is already in progress.");
            }

            bool bReopen = false;

            try {
                _trans = _conn.BeginTransaction(il);
            } catch (System.IO.IOException) {
                //no logging in Ext layer
                bReopen = true;
            } catch (System.Net.Sockets.SocketException) {
                //no logging in Ext layer
                bReopen = true;
            }

            if (bReopen) {
                Reopen();
            }
            return this;
        }

        public SqlBaseEnv InitCmd(string strCmd, params CmdArg[] args) {

            if (_cmd == null) {
                throw new InvalidOperationException("_cmd is null");
            }
    
            // Delegates to the CmdInit extension on the shared command and returns this so a
            // chained Exec call can follow.
            _cmd.InitCmd(strCmd, args);
            return this;
        }

        public SqlBaseEnv InitCmd(string strCmd) {
            return InitCmd(strCmd, null);
        }


        public SqlBaseEnv InitSelectCmd(DataTable dt, string strWhereClause, string[] strWhereParamCols, params string[] strExclude) {
            // Rebuilds the shared command from the table's columns, binding it to the current
            // connection and transaction.
            SqlBaseHelper.InitSelectCommand(Cmd, dt, Conn, Trans, strWhereClause, strWhereParamCols, strExclude);
            return this;
        }

        public DbCommand InitNewSelectCmd(DataTable dt, string strWhereClause, string[] strWhereParamCols, params string[] strExclude) {
            // Returns a separate command this object does not track or dispose, so the caller owns
            // it.
            return SqlBaseHelper.CreateSelectCommand(dt, Conn, Trans, strWhereClause, strWhereParamCols, strExclude);
        }

        public SqlBaseEnv InitInsertCmd(DataTable dt, params string[] strExclude) {
            SqlBaseHelper.InitInsertCommand(Cmd, dt, Conn, Trans, strExclude);
            return this;
        }

        public DbCommand InitNewInsertCmd(DataTable dt, params string[] strExclude) {
            return SqlBaseHelper.CreateInsertCommand(dt, Conn, Trans, strExclude);
        }

        /// <summary>
        /// The new command is bound to the transaction current at creation time; after a commit or
        /// reopen it still refers to the old one. The caller disposes it.
        /// </summary>
        public DbCommand InitNewCmd(string strCmd, params CmdArg[] args) {

            DbCommand cmd = Conn.CreateCommand();
            cmd.Transaction = Trans;
            cmd.CommandText = strCmd;

            cmd.InitCmdParams(args);

            return cmd;
        }

        /// <summary>
        /// Changes only the text, so parameters set by an earlier InitCmd stay on the command.
        /// </summary>
        public SqlBaseEnv SetCmdText(string strCmd) {
            _cmd.CommandText = strCmd;
            return this;
        }

        /// <summary>
        /// Drops the current transaction without committing it, reopens the connection and starts a
        /// new transaction, so the rule that an open session holds a transaction keeps holding
        /// after a reconnect. The shared command is bound to the new transaction.
        /// </summary>
        private void Reopen() {
            _trans?.Dispose();
            _conn.Close();
            _conn.Open();
            _trans = _conn.BeginTransaction();
            // Only the shared command is rebound; commands handed out earlier by InitNewCmd keep
            // the old transaction.
            _cmd.Transaction = _trans;

            //no logging in the Ext layer
        }

        /// <summary>
        /// Null and DBNull map to null. The cast is an unboxing, so the scalar must already be a
        /// boxed long; a boxed int throws InvalidCastException. The same holds for the other typed
        /// Exec helpers below.
        /// </summary>
        public long? ExecLong() {
            object obj = ExecScalar();

            if (obj == null || DBNull.Value.Equals(obj)) {
                return null;
            }
            return (long) obj;
        }

        public int? ExecInt() {
            object obj = ExecScalar();

            if (obj == null || DBNull.Value.Equals(obj)) {
                return null;
            }
            return (int)obj;
        }

        public short? ExecShort() {
            object obj = ExecScalar();

            if (obj == null || DBNull.Value.Equals(obj)) {
                return null;
            }
            return (short) obj;
        }

        public decimal? ExecDecimal() {
            object obj = ExecScalar();

            if (obj == null || DBNull.Value.Equals(obj)) {
                return null;
            }
            return (decimal) obj;
        }

        public DateTime? ExecDateTime() {
            object obj = ExecScalar();

            if (obj == null || DBNull.Value.Equals(obj)) {
                return null;
            }
            return (DateTime)obj;
        }

        /// <summary>
        /// On error code 135 the connection is reopened and the same command, with the same
        /// parameters, runs once more; a second failure propagates. Work done earlier in the
        /// dropped transaction is not redone here.
        /// </summary>
        public DbDataReader ExecReader() {

            try {
                return _cmd.ExecuteReader();
            } catch (SQLBaseException sqlEx) {
                if ((short)sqlEx.ErrorCode == 135) {
                    //no logging in Ext layer
                    Reopen();
                    
                } else {
                    throw;
                }
            }
            // and again
            return _cmd.ExecuteReader();
        }

        /// <summary>
        /// Same single retry rule as ExecReader, and the retry runs in the new transaction Reopen
        /// started.
        /// </summary>
        public object ExecScalar() {

            try {
                return _cmd.ExecuteScalar();
            } catch (SQLBaseException sqlEx) {
                if ((short)sqlEx.ErrorCode == 135) {
                    //no logging in Ext layer
                    Reopen();

                } else {
                    throw;
                }
            }
            // and again
            return _cmd.ExecuteScalar();
        }


        /// <summary>
        /// Trace: if attempt 0 throws error 135, nAttempt becomes 1, Reopen runs and the loop reads
        /// again, calling cb with bReset true for the first row only. A second 135 fails the
        /// nAttempt &lt; 1 test and is rethrown. A callback returning false ends the while loop,
        /// and the break after the using ends the do loop.
        /// </summary>
        public void ExecReader(ReaderDelegate cb) {

            // sama količina pokušaja
            int nAttempt = 0;

            do {
                try {
                    using (DbDataReader reader = _cmd.ExecuteReader()) {
                        int nRecord = 0;
                        
                        while (reader.Read()) {

                            // A failure part way through reading can occur after cb has already
                            // seen some rows, which is why the retry flags its first row.
                            if (!cb(reader, nAttempt > 0 && (nRecord == 0))) {
                                break;
                            }
                            nRecord++;
                        }
                    }
                    break;
                } catch (SQLBaseException sqlEx) {
                    if ((short)sqlEx.ErrorCode == 135 && nAttempt < 1) {
                        //no logging in Ext layer
                        nAttempt++;

                    } else {
                        throw;
                    }
                }
                
                // Reached only after a 135 on the first attempt; successful reads and rethrows
                // leave the loop earlier.
                Reopen();

            } while (nAttempt <= 1);


        }

        /// <summary>
        /// Returns only the first row's values, or null when the query yields no rows; a retry
        /// rebuilds the array from scratch.
        /// </summary>
        public Object[] ExecVector() {

            Object[] ar = null;

            ExecReader((rec, bReset) => {
                ar = new Object[rec.FieldCount];

                for (int i = 0; i < rec.FieldCount; i++ ) {
                    ar[i] = rec[i];
                }

                return false;
            });

            return ar;

        }

        public Dictionary<string, Object> ExecVectorNamed() {

            Dictionary<string, Object> dict = null;

            ExecReader((rec, bReset) => {
                // Column names are matched case-insensitively; with duplicate names, such as two
                // columns both called ID, the later column's value overwrites the earlier one.
                dict = new Dictionary<string, Object>(rec.FieldCount, new Utils.Utils.StringComparerNoCase());

                for (int i = 0; i < rec.FieldCount; i++) {
                    dict[rec.GetName(i)] = rec[i];
                }

                return false;
            });

            return dict;

        }

        /// <summary>
        /// Same single retry on error 135 as the other Exec methods, returning the affected-row
        /// count the provider reports.
        /// </summary>
        public int ExecNonQuery() {

            try {
                return _cmd.ExecuteNonQuery();
            } catch (SQLBaseException sqlEx) {
                if ((short)sqlEx.ErrorCode == 135) {
                    //no logging in Ext layer
                    Reopen();
                } else {
                    throw;
                }
            }
            // and again
            return _cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Wraps a value in a CmdArg for InitCmd or InitNewCmd; each overload below only passes its
        /// value on.
        /// </summary>
        public CmdArg CCmdArg(string strArg) {
            return new CmdArg(strArg);
        }

        public CmdArg CCmdArg(decimal nArg) {
            return new CmdArg(nArg);
        }

        public CmdArg CCmdArg(decimal? nArg) {
            return new CmdArg(nArg);
        }

        public CmdArg CCmdArg(int nArg) {
            return new CmdArg(nArg);
        }

        public CmdArg CCmdArg(int? nArg) {
            return new CmdArg(nArg);
        }

        public CmdArg CCmdArg(short nArg) {
            return new CmdArg(nArg);
        }

        public CmdArg CCmdArg(short? nArg) {
            return new CmdArg(nArg);
        }

        public CmdArg CCmdArg(bool bArg) {
            return new CmdArg(bArg);
        }

        public CmdArg CCmdArg(bool? bArg) {
            return new CmdArg(bArg);
        }

        public CmdArg CCmdArg(byte[] dArg) {
            return new CmdArg(dArg);
        }

        public CmdArg CCmdArg(DateTime dt) {
            return new CmdArg(dt);
        }

        public CmdArg CCmdArg(DateTime? dt) {
            return new CmdArg(dt);
        }

        public CmdArg CCmdArg(TimeSpan ts) {
            // Keeps only hours, minutes and seconds on a fixed date, so 1.02:03:04.500 becomes
            // 2000-01-01 02:03:04, dropping the day and the milliseconds.
            return new CmdArg(DbType.DateTime, new DateTime(2000, 1, 1, ts.Hours, ts.Minutes, ts.Seconds));
        }

        public CmdArg CCmdArg(TimeSpan? ts) {
            // The nullable form goes to a CmdArg constructor as is and does not get the DateTime
            // conversion used for a plain TimeSpan.
            return new CmdArg(ts);
        }

        

        public CmdArg CCmdArg(object v, DbType t) {
            return new CmdArg(t, v);
        }

        /// <summary>
        /// Gives a typed null, for a parameter whose type cannot be taken from a null value.
        /// </summary>
        public CmdArg CCmdArgNull(DbType dbType) {
            return new CmdArg(dbType, DBNull.Value);
        }

        public int NextIndex(string strTable, string strColumn) {
            // Runs on the shared command, so its text and parameters may need setting again
            // afterwards.
            return _cmd.NextIndex(strTable, strColumn);
        }

        public int NextIndexNewCmd(string strTable, string strColumn) {
            // Uses a short-lived command bound to the current transaction, leaving the shared
            // command's setup untouched.
            using (DbCommand cmdNextIndex = Conn.CreateCommand()) {
                cmdNextIndex.Transaction = _trans;
                return cmdNextIndex.NextIndex(strTable, strColumn);
            }
        }

        public bool TableExists(string strTable) {
            return _cmd.TableExists(strTable);
        }

        public bool ColumnExists(string strTable, string strColumn) {
            return _cmd.ColumnExists(strTable, strColumn);
        }

        public void CreateMissingColumn(string strTable, string strColumn, string strType) {
            // These schema helpers get the current transaction, so their changes commit or roll
            // back with it.
            SqlBaseHelper.CreateMissingColumn(_conn, _trans, strTable, strColumn, strType);
        }

        public void CreateMissingIndex(string strName, string strTable, string strColumn, bool bUnique) {
            SqlBaseHelper.CreateMissingIndex(_conn, _trans, strName, strTable, strColumn, bUnique);
        }

        public bool CreateMissingView(string strName, string strSelect) { 
            return SqlBaseHelper.CreateMissingView(_conn, _trans, strName, strSelect);
        }

        public string[] GetPrimaryKeys(string strTable) {
            // Only the connection is passed here, without the current transaction.
            return SqlBaseHelper.GetPrimaryKeys(Conn, strTable);
        }

        

        private bool _disposed;

        /// <summary>
        /// Disposes the command, rolls back and disposes any current transaction, then disposes the
        /// connection; _disposed keeps a second call from doing anything. Uncommitted work is
        /// therefore discarded on disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!_disposed) {
                if (disposing) {
                    if (_cmd != null) {
                        _cmd.Dispose();
                        _cmd = null;
                    }
                    if (_trans != null) {
                        _trans.Rollback();
                        _trans.Dispose();
                        _trans = null;
                    }
                    if (_conn != null) {
                        _conn.Dispose();
                        _conn = null;
                    }
                }
                _disposed = true;
            }
        }

        public void Dispose() {
            Dispose(true);
        }

        
        public IEnumerable<T> Query<T>(string strSql, object param) {
            // The Dapper methods build their own commands, so the shared command and its
            // parameters are not affected, and they get no retry on error 135. When no transaction
            // is current, null is passed as the transaction.
            return Conn.Query<T>(strSql, param, Trans);
        }
        
        public T QueryFirst<T>(string strSql, object param) {
            return Conn.QueryFirst<T>(strSql, param, Trans);
        }

        public async Task<IEnumerable<T>> QueryAsync<T>(string strSql, object param, CancellationToken token) {
            // Buffered, so every row is read into memory before the task completes.
            return await Conn.QueryAsync<T>(new CommandDefinition(strSql, param, Trans, null, null, CommandFlags.Buffered, token));
        }

        public async Task<IEnumerable<TReturn>> QueryAsync<T1, T2, TReturn>(string strSql, object param, Func<T1, T2, TReturn> map, string splitOn, CancellationToken token) {

            // Dapper splits each row at the splitOn columns into a T1 and a T2 and passes them to
            // map; the overloads below do the same for more types.
            return await Conn.QueryAsync(new CommandDefinition(strSql, param, Trans, null, null, CommandFlags.Buffered, token), map, splitOn);
        }

        public async Task<IEnumerable<TReturn>> QueryAsync<T1, T2, T3, TReturn>(string strSql, object param, Func<T1, T2, T3, TReturn> map, string splitOn, CancellationToken token) {

            return await Conn.QueryAsync(new CommandDefinition(strSql, param, Trans, null, null, CommandFlags.Buffered, token), map, splitOn);
        }

        public async Task<IEnumerable<TReturn>> QueryAsync<T1, T2, T3, T4, TReturn>(string strSql, object param, Func<T1, T2, T3, T4, TReturn> map, string splitOn, CancellationToken token) {

            return await Conn.QueryAsync(new CommandDefinition(strSql, param, Trans, null, null, CommandFlags.Buffered, token), map, splitOn);
        }

        public async Task<IEnumerable<TReturn>> QueryAsync<T1, T2, T3, T4, T5, TReturn>(string strSql, object param, Func<T1, T2, T3, T4, T5, TReturn> map, string splitOn, CancellationToken token) {

            return await Conn.QueryAsync(new CommandDefinition(strSql, param, Trans, null, null, CommandFlags.Buffered, token), map, splitOn);
        }

        public async Task<IEnumerable<TReturn>> QueryAsync<T1, T2, T3, T4, T5, T6, TReturn>(string strSql, object param, Func<T1, T2, T3, T4, T5, T6, TReturn> map, string splitOn, CancellationToken token) {

            return await Conn.QueryAsync(new CommandDefinition(strSql, param, Trans, null, null, CommandFlags.Buffered, token), map, splitOn);
        }

        public async Task<IEnumerable<TReturn>> QueryAsync<T1, T2, T3, T4, T5, T6, T7, TReturn>(string strSql, object param, Func<T1, T2, T3, T4, T5, T6, T7, TReturn> map, string splitOn, CancellationToken token) {

            return await Conn.QueryAsync(new CommandDefinition(strSql, param, Trans, null, null, CommandFlags.Buffered, token), map, splitOn);
        }

        public async Task<T> QueryFirstAsync<T>(string strSql, object param, CancellationToken token) {
            // Honors the token through the CommandDefinition, like the other async overloads here.
            return await Conn.QueryFirstAsync<T>(new CommandDefinition(strSql, param, Trans, null, null, CommandFlags.Buffered, token));
        }

        public int Execute(string strSql, object param, CancellationToken token) {
            // Returns the affected-row count as Dapper reports it; this runs on the current
            // transaction, but nothing here commits it.
            return Conn.Execute(new CommandDefinition(strSql, param, Trans, null, null, CommandFlags.None, token));
        }

        public async Task<int> ExecuteAsync(string strSql, object param, CancellationToken token) {
            return await Conn.ExecuteAsync(new CommandDefinition(strSql, param, Trans, null, null, CommandFlags.None, token));
        }

        public T ExecuteScalar<T>(string strSql, object param, CancellationToken token) {
            // Dapper converts the scalar to T, unlike ExecLong and the other typed helpers, which
            // need the exact boxed type.
            return Conn.ExecuteScalar<T>(new CommandDefinition(strSql, param, Trans, null, null, CommandFlags.None, token));
        }

        public async Task<T> ExecuteScalarAsync<T>(string strSql, object param, CancellationToken token) {
            return await Conn.ExecuteScalarAsync<T>(new CommandDefinition(strSql, param, Trans, null, null, CommandFlags.None, token));
        }
    }
}
