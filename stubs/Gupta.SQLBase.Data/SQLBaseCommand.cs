// Stand-in for the Gupta SQLBase .NET provider: a command whose SQLBase SQL is translated and
// run by SQLite, with bind variables :1, :2 ... by position and :NAME by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Mono.Data.Sqlite;

namespace Gupta.SQLBase.Data
{
    public class SQLBaseCommand : DbCommand
    {
        private readonly SQLBaseParameterCollection _params = new SQLBaseParameterCollection();

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => _params;
        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter() => new SQLBaseParameter();

        private SQLBaseConnection Conn => DbConnection as SQLBaseConnection
            ?? throw new InvalidOperationException("The command has no connection.");

        /// <summary>The SQLite command for the text and the parameters as they are now.</summary>
        private SqliteCommand Build()
        {
            var binds = new List<string>();
            string strSql = SqlTranslator.Translate(CommandText, binds);
            SqliteCommand cmd = Conn.CreateInnerCommand(strSql);
            cmd.CommandTimeout = CommandTimeout;
            for (int k = 0; k < binds.Count; k++)
            {
                DbParameter p = Find(binds[k], k);
                cmd.Parameters.Add(new SqliteParameter("@p" + k.ToString(CultureInfo.InvariantCulture), ToSqlite(p.Value)));
            }
            return cmd;
        }

        /// <summary>A bind variable names a parameter, else gives its number, else its place.</summary>
        private DbParameter Find(string strBind, int nPlace)
        {
            int nIndex = _params.IndexOf(strBind);
            if (nIndex < 0 && int.TryParse(strBind, NumberStyles.None, CultureInfo.InvariantCulture, out int nNumber))
                nIndex = nNumber - 1;
            if (nIndex < 0)
                nIndex = nPlace;
            if (nIndex >= _params.Count)
                throw new SQLBaseException("No value for bind variable :" + strBind, SQLBaseException.GeneralError);
            return _params[nIndex];
        }

        private static object ToSqlite(object o)
        {
            switch (o)
            {
                case null:
                    return DBNull.Value;
                case DateTime dt:
                    return dt.ToString(SqlTranslator.DateTimeFormat, CultureInfo.InvariantCulture);
                case TimeSpan ts:
                    return new DateTime(2000, 1, 1).Add(ts).ToString(SqlTranslator.DateTimeFormat, CultureInfo.InvariantCulture);
                case bool b:
                    return b ? 1 : 0;
                case decimal d:
                    return (double)d;
                case char[] ac:
                    return new string(ac);
                case Guid g:
                    return g.ToString();
                case Enum e:
                    return Convert.ToInt64(e, CultureInfo.InvariantCulture);
                default:
                    return o;
            }
        }

        /// <summary>
        /// The behavior argument is not used here, so a reader opened with
        /// CommandBehavior.CloseConnection leaves its connection open when it is closed. In
        /// ADO.NET's DbCommand.ExecuteReader contract, such a reader closes its connection when it
        /// closes.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Wrap(() => {
                SqliteCommand cmd = Build();
                try
                {
                    return new SQLBaseDataReader(Conn, cmd, cmd.ExecuteReader());
                }
                catch
                {
                    cmd.Dispose();
                    throw;
                }
            });
        }

        public override int ExecuteNonQuery()
        {
            return Wrap(() => {
                using (SqliteCommand cmd = Build())
                    return cmd.ExecuteNonQuery();
            });
        }

        /// <summary>The first column of the first row, typed as a reader gives it; null without rows.</summary>
        public override object ExecuteScalar()
        {
            using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
                return reader.Read() ? reader.GetValue(0) : null;
        }

        /// <summary>SQLite errors come out as SQLBaseException with SQLBase's number.</summary>
        internal static T Wrap<T>(Func<T> f)
        {
            try
            {
                return f();
            }
            catch (SqliteException ex)
            {
                int nCode = ex.ErrorCode == SQLiteErrorCode.Constraint
                    && (ex.Message.Contains("UNIQUE") || ex.Message.Contains("PRIMARY KEY") || ex.Message.Contains("not unique"))
                    ? SQLBaseException.DuplicateKey : SQLBaseException.GeneralError;
                throw new SQLBaseException(ex.Message, nCode, ex);
            }
        }
    }

    public class SQLBaseParameter : DbParameter
    {
        private string _strName = "";

        public override DbType DbType { get; set; } = DbType.Object;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; } = true;
        public override string ParameterName { get => _strName; set => _strName = value ?? ""; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }

        public override void ResetDbType() => DbType = DbType.Object;
    }

    /// <summary>Parameters by place; names are found ignoring case and a leading : or @.</summary>
    public class SQLBaseParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> _list = new List<DbParameter>();

        private static string Bare(string strName) => (strName ?? "").TrimStart(':', '@');

        public override int Count => _list.Count;
        public override object SyncRoot => _list;

        public override int Add(object value)
        {
            _list.Add((DbParameter)value);
            return _list.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object o in values)
                Add(o);
        }

        public override void Clear() => _list.Clear();
        public override bool Contains(object value) => _list.Contains((DbParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)_list).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => _list.GetEnumerator();
        public override int IndexOf(object value) => _list.IndexOf((DbParameter)value);

        public override int IndexOf(string parameterName)
        {
            string strBare = Bare(parameterName);
            return strBare.Length == 0 ? -1
                : _list.FindIndex(p => string.Equals(Bare(p.ParameterName), strBare, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value) => _list.Insert(index, (DbParameter)value);
        public override void Remove(object value) => _list.Remove((DbParameter)value);
        public override void RemoveAt(int index) => _list.RemoveAt(index);
        public override void RemoveAt(string parameterName) => _list.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => _list[index];
        protected override DbParameter GetParameter(string parameterName) => _list[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => _list[index] = value;
        protected override void SetParameter(string parameterName, DbParameter value) => _list[IndexOf(parameterName)] = value;
    }
}
