using System;
using System.Data;

namespace Velvitra.Ext.Data
{
    /// <summary>
    /// One bind value of a command, with its type. A null value binds as NULL.
    /// </summary>
    public class CmdArg
    {
        public DbType DbType { get; }
        public object Value { get; }

        public CmdArg(DbType dbType, object value)
        {
            DbType = dbType;
            Value = value ?? DBNull.Value;
        }

        public CmdArg(string strArg) : this(DbType.String, strArg) { }
        public CmdArg(decimal nArg) : this(DbType.Decimal, nArg) { }
        public CmdArg(decimal? nArg) : this(DbType.Decimal, nArg) { }
        public CmdArg(int nArg) : this(DbType.Int32, nArg) { }
        public CmdArg(int? nArg) : this(DbType.Int32, nArg) { }
        public CmdArg(short nArg) : this(DbType.Int16, nArg) { }
        public CmdArg(short? nArg) : this(DbType.Int16, nArg) { }
        public CmdArg(bool bArg) : this(DbType.Boolean, bArg) { }
        public CmdArg(bool? bArg) : this(DbType.Boolean, bArg) { }
        public CmdArg(byte[] dArg) : this(DbType.Binary, dArg) { }
        public CmdArg(DateTime dt) : this(DbType.DateTime, dt) { }
        public CmdArg(DateTime? dt) : this(DbType.DateTime, dt) { }

        /// <summary>
        /// Sent like SqlBaseEnv.CCmdArg(TimeSpan): the hours, minutes and seconds on a fixed date.
        /// </summary>
        public CmdArg(TimeSpan? ts)
            : this(DbType.DateTime, ts.HasValue ? new DateTime(2000, 1, 1, ts.Value.Hours, ts.Value.Minutes, ts.Value.Seconds) : (object)null) { }
    }
}
