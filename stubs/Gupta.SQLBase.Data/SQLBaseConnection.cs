// Stand-in for the Gupta SQLBase .NET provider: a connection to the SQLite file
// <dbdir>/<Initial Catalog>.db, with SQLBase's catalog tables as views.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace Gupta.SQLBase.Data
{
    public sealed class SQLBaseConnection : DbConnection
    {
        // SYSCOLUMNS.COLTYPE as SQLBase names the types.
        private const string ColType =
            "case when upper(p.type) like 'LONG%BIN%' then 'LONGBIN' when upper(p.type) like 'LONG%' then 'LONGVAR' " +
            "when upper(p.type) like 'VARCHAR%' then 'VARCHAR' when upper(p.type) like 'CHAR%' then 'CHAR' " +
            "when upper(p.type) like 'DEC%' then 'DECIMAL' when upper(p.type) like 'DATETIME%' or upper(p.type) like 'TIMESTAMP%' then 'TIMESTMP' " +
            "else upper(p.type) end";

        private static readonly string[] _catalog = {
            "create temp view SYSTABLES as select upper(name) as NAME, case type when 'view' then 'V' else 'T' end as TYPE from main.sqlite_master where type in ('table', 'view')",
            "create temp view SYSCOLUMNS as select upper(m.name) as TBNAME, upper(p.name) as NAME, " + ColType + " as COLTYPE, p.cid + 1 as COLNO " +
                "from main.sqlite_master m, pragma_table_info(m.name) p where m.type in ('table', 'view')",
            "create temp view SYSINDEXES as select upper(name) as NAME, upper(tbl_name) as TBNAME from main.sqlite_master where type = 'index'",
            "create temp view SYSVIEWS as select upper(name) as NAME from main.sqlite_master where type = 'view'",
            "create temp view SYSPKCONSTRAINTS as select upper(m.name) as NAME, upper(p.name) as COLNAME, p.pk as PKCOLSEQNUM " +
                "from main.sqlite_master m, pragma_table_info(m.name) p where m.type = 'table' and p.pk > 0",
        };

        private string _strConnectionString = "";
        private SqliteConnection _inner;
        private readonly List<SQLBaseDataReader> _readers = new List<SQLBaseDataReader>();

        internal SQLBaseTransaction Transaction { get; set; }

        public override string ConnectionString
        {
            get => _strConnectionString;
            set => _strConnectionString = value ?? "";
        }

        public override string Database => Value("Initial Catalog") ?? "";
        public override string DataSource => Path.Combine(SqlIni.DatabaseDir(Value("INI")) ?? "", Database + SqlIni.DatabaseExtension);
        /// <summary>
        /// This stub reports the version of the SQLite engine it runs on. The real provider's
        /// ServerVersion names the version of the SQLBase server it is connected to.
        /// </summary>
        public override string ServerVersion => _inner?.ServerVersion ?? "";
        public override ConnectionState State => _inner?.State ?? ConnectionState.Closed;

        private string Value(string strKey)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = _strConnectionString };
            return builder.TryGetValue(strKey, out object o) ? o?.ToString().Trim() : null;
        }

        /// <summary>Opens the database file; a missing one fails with error 9268.</summary>
        public override void Open()
        {
            if (State == ConnectionState.Open)
                return;
            string strDir = SqlIni.DatabaseDir(Value("INI"));
            string strFile = strDir == null ? null : FindFile(strDir, Database + SqlIni.DatabaseExtension);
            if (strFile == null)
                throw new SQLBaseException("Database " + Database + " not found in " + (strDir ?? "(no sql.ini with dbdir)"), SQLBaseException.DatabaseNotFound);

            _inner = new SqliteConnection("Data Source=" + strFile + ";Default Timeout=30;Journal Mode=WAL");
            _inner.Open();
            Run("pragma busy_timeout=30000");
            foreach (string strView in _catalog)
                Run(strView);
        }

        private static string FindFile(string strDir, string strName)
        {
            if (!Directory.Exists(strDir))
                return null;
            string strPath = Path.Combine(strDir, strName);
            if (File.Exists(strPath))
                return strPath;
            return Directory.GetFiles(strDir).FirstOrDefault(f => string.Equals(Path.GetFileName(f), strName, StringComparison.OrdinalIgnoreCase));
        }

        internal void Run(string strSql)
        {
            using (var cmd = _inner.CreateCommand())
            {
                cmd.CommandText = strSql;
                cmd.ExecuteNonQuery();
            }
        }

        internal SqliteCommand CreateInnerCommand(string strSql)
        {
            if (State != ConnectionState.Open)
                throw new InvalidOperationException("The connection is not open.");
            // A transaction takes SQLite's write lock at its first write, so that reads before it
            // see what other connections have committed, as SQLBase's RL isolation does.
            if (Transaction != null && SqlTranslator.IsWrite(strSql))
                Transaction.Start();
            var cmd = _inner.CreateCommand();
            cmd.CommandText = strSql;
            return cmd;
        }

        internal void AddReader(SQLBaseDataReader reader) => _readers.Add(reader);
        internal void RemoveReader(SQLBaseDataReader reader) => _readers.Remove(reader);

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (Transaction != null)
                throw new InvalidOperationException("A transaction is already in progress.");
            // The requested level is only stored and given back by IsolationLevel. Locking in this
            // stub is always SQLite's, taken at the first write. In ADO.NET's
            // BeginTransaction(IsolationLevel) contract, the transaction runs under the level
            // asked for.
            Transaction = new SQLBaseTransaction(this, isolationLevel);
            return Transaction;
        }

        /// <summary>Readers left open are closed, and an open transaction rolled back.</summary>
        public override void Close()
        {
            if (_inner == null)
                return;
            foreach (var reader in _readers.ToArray())
                reader.Close();
            Transaction?.Rollback();
            _inner.Close();
            _inner.Dispose();
            _inner = null;
        }

        public override void ChangeDatabase(string databaseName)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = _strConnectionString };
            builder["Initial Catalog"] = databaseName;
            Close();
            _strConnectionString = builder.ConnectionString;
            Open();
        }

        protected override DbCommand CreateDbCommand() => new SQLBaseCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A transaction of SQLBaseConnection. SQLite's transaction begins at the first write
    /// (BEGIN IMMEDIATE, waiting for other writers); a transaction without writes has nothing
    /// to commit.
    /// </summary>
    public sealed class SQLBaseTransaction : DbTransaction
    {
        private SQLBaseConnection _conn;
        private readonly IsolationLevel _isolationLevel;
        private bool _bStarted;

        internal SQLBaseTransaction(SQLBaseConnection conn, IsolationLevel isolationLevel)
        {
            _conn = conn;
            _isolationLevel = isolationLevel;
        }

        public override IsolationLevel IsolationLevel => _isolationLevel;
        protected override DbConnection DbConnection => _conn;

        internal void Start()
        {
            if (!_bStarted)
            {
                SQLBaseCommand.Wrap(() => { _conn.Run("begin immediate"); return 0; });
                _bStarted = true;
            }
        }

        public override void Commit() => End("commit");
        public override void Rollback() => End("rollback");

        private void End(string strSql)
        {
            if (_conn == null)
                throw new InvalidOperationException("The transaction has already ended.");
            if (_bStarted)
                SQLBaseCommand.Wrap(() => { _conn.Run(strSql); return 0; });
            _conn.Transaction = null;
            _conn = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _conn != null)
                Rollback();
            base.Dispose(disposing);
        }
    }
}
