// Stand-in for the Gupta SQLBase .NET provider: the database listing of SQLBaseCommandExtensions.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Gupta.SQLBase.Data
{
    public class SQLBaseCommandExtensions
    {
        private readonly SQLBaseCommand _cmd;

        public SQLBaseCommandExtensions(SQLBaseCommand cmd)
        {
            _cmd = cmd;
        }

        /// <summary>
        /// The names of the databases in the dbdir of the sql.ini that is found without an INI
        /// key. Only the local server is known, so the server name is not used.
        /// </summary>
        public List<string> SqlGetDatabasesForServer(string strServer)
        {
            string strDir = SqlIni.DatabaseDir(null);
            if (strDir == null || !Directory.Exists(strDir))
                return new List<string>();
            return Directory.GetFiles(strDir, "*" + SqlIni.DatabaseExtension)
                .Select(Path.GetFileNameWithoutExtension)
                .OrderBy(s => s)
                .ToList();
        }
    }
}
