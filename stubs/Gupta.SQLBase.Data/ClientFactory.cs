// Stand-in for the Gupta SQLBase .NET provider (Gupta.SQLBase.Data), which can't be had here.
// It is a small ADO.NET provider that hands every statement on to SQLite through
// Mono.Data.Sqlite; see README.md for how databases are found.
using System.Data.Common;

namespace Gupta.SQLBase.Data
{
    /// <summary>The provider factory the code reaches as ClientFactory.Instance.</summary>
    public sealed class ClientFactory : DbProviderFactory
    {
        public static readonly ClientFactory Instance = new ClientFactory();

        private ClientFactory()
        {
        }

        public override DbConnection CreateConnection() => new SQLBaseConnection();
        public override DbCommand CreateCommand() => new SQLBaseCommand();
        public override DbParameter CreateParameter() => new SQLBaseParameter();
        public override DbDataAdapter CreateDataAdapter() => new SQLBaseDataAdapter();
    }

    /// <summary>Fills DataSets through the base class, with SQLBaseCommand as the select command.</summary>
    public sealed class SQLBaseDataAdapter : DbDataAdapter
    {
    }

    /// <summary>A database error; ErrorCode is SQLBase's error number.</summary>
    public class SQLBaseException : DbException
    {
        /// <summary>No such database.</summary>
        public const int DatabaseNotFound = 9268;
        /// <summary>A unique or primary key would be duplicated.</summary>
        public const int DuplicateKey = 805;
        /// <summary>Any other error of the underlying engine.</summary>
        public const int GeneralError = 9999;

        public SQLBaseException(string strMessage, int nErrorCode) : base(strMessage, nErrorCode)
        {
        }

        public SQLBaseException(string strMessage, int nErrorCode, System.Exception exInner) : base(strMessage, exInner)
        {
            HResult = nErrorCode;
        }
    }
}
