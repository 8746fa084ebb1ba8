// Stand-in for the Gupta SQLBase .NET provider: a reader that gives values typed as SQLBase's
// provider does: INTEGER as int (count(*) too), SMALLINT as short, DECIMAL as decimal,
// DATE/DATETIME as DateTime, LONG VARCHAR as char[], LONG BINARY as byte[], ROWID as string.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace Gupta.SQLBase.Data
{
    public sealed class SQLBaseDataReader : DbDataReader
    {
        private SQLBaseConnection _conn;
        private readonly SqliteCommand _cmd;
        private readonly SqliteDataReader _inner;

        internal SQLBaseDataReader(SQLBaseConnection conn, SqliteCommand cmd, SqliteDataReader inner)
        {
            _conn = conn;
            _cmd = cmd;
            _inner = inner;
            _conn.AddReader(this);
        }

        private enum Kind { Plain, Int, Decimal, LongVar, LongBin, RowId, Untyped }

        // The declared kind of each column, read once; only untyped columns are judged per row.
        private Kind[] _kinds;

        private Kind KindOf(int i)
        {
            if (_kinds == null)
                _kinds = Enumerable.Range(0, FieldCount).Select(DeclaredKind).ToArray();
            if (_kinds[i] != Kind.Untyped)
                return _kinds[i];
            Type t = _inner.GetFieldType(i);
            return t == typeof(long) ? Kind.Int : t == typeof(double) ? Kind.Decimal : Kind.Plain;
        }

        private Kind DeclaredKind(int i)
        {
            if (string.Equals(_inner.GetName(i), "ROWID", StringComparison.OrdinalIgnoreCase))
                return Kind.RowId;
            string strType = (_inner.GetDataTypeName(i) ?? "").ToUpperInvariant();
            if (strType.StartsWith("LONG"))
                return strType.Contains("BIN") ? Kind.LongBin : Kind.LongVar;
            if (strType == "INTEGER" || strType == "INT")
                return Kind.Int;
            return strType.Length == 0 ? Kind.Untyped : Kind.Plain;
        }

        public override object GetValue(int i)
        {
            object o = _inner.GetValue(i);
            if (o == null || o is DBNull)
                return DBNull.Value;
            switch (KindOf(i))
            {
                case Kind.RowId:
                    return Convert.ToString(o, CultureInfo.InvariantCulture);
                case Kind.Int:
                    return o is long l && l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : o;
                case Kind.Decimal:
                    return o is double d ? (object)(decimal)d : o;
                case Kind.LongVar:
                    return o is byte[] ab ? Encoding.Default.GetChars(ab) : Convert.ToString(o, CultureInfo.InvariantCulture).ToCharArray();
                case Kind.LongBin:
                    return o is string s ? Encoding.Default.GetBytes(s) : o;
                default:
                    return o;
            }
        }

        public override Type GetFieldType(int i)
        {
            switch (KindOf(i))
            {
                case Kind.RowId: return typeof(string);
                case Kind.Int: return typeof(int);
                case Kind.Decimal: return typeof(decimal);
                case Kind.LongVar: return typeof(char[]);
                case Kind.LongBin: return typeof(byte[]);
                default: return _inner.GetFieldType(i);
            }
        }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++)
                values[i] = GetValue(i);
            return n;
        }

        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override int Depth => 0;
        public override int FieldCount => _inner.FieldCount;
        public override bool HasRows => _inner.HasRows;
        public override bool IsClosed => _inner.IsClosed;
        public override int RecordsAffected => _inner.RecordsAffected;
        public override bool Read() => SQLBaseCommand.Wrap(() => _inner.Read());
        public override bool NextResult() => _inner.NextResult();
        public override string GetName(int ordinal) => _inner.GetName(ordinal);
        public override int GetOrdinal(string name) => _inner.GetOrdinal(name);
        public override string GetDataTypeName(int ordinal) => _inner.GetDataTypeName(ordinal);
        public override bool IsDBNull(int ordinal) => _inner.IsDBNull(ordinal);
        public override DataTable GetSchemaTable() => _inner.GetSchemaTable();
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override Guid GetGuid(int ordinal) => Guid.Parse(GetString(ordinal));
        public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture);

        public override string GetString(int ordinal)
        {
            object o = GetValue(ordinal);
            return o is char[] ac ? new string(ac) : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            byte[] data = (byte[])GetValue(ordinal);
            if (buffer == null)
                return data.Length;
            int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            char[] data = GetString(ordinal).ToCharArray();
            if (buffer == null)
                return data.Length;
            int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override void Close()
        {
            if (_conn == null)
                return;
            _inner.Close();
            _cmd.Dispose();
            _conn.RemoveReader(this);
            _conn = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }
    }
}
