// Stand-in for the Gupta SQLBase .NET provider: finds the database folder as SQLBase finds its
// sql.ini (the INI connection key, else $SQLBASE/sql.ini, else sql.ini beside the program).
using System;
using System.IO;
using System.Reflection;

namespace Gupta.SQLBase.Data
{
    internal static class SqlIni
    {
        internal const string DatabaseExtension = ".db";

        /// <summary>The dbdir of the sql.ini, or null when no sql.ini with a dbdir line is found.</summary>
        internal static string DatabaseDir(string strIniKey)
        {
            string strIni = FindIni(strIniKey);
            if (strIni == null)
                return null;
            foreach (string strLine in File.ReadAllLines(strIni))
            {
                string strTrim = strLine.Trim();
                int nEq = strTrim.IndexOf('=');
                if (nEq > 0 && string.Equals(strTrim.Substring(0, nEq).Trim(), "dbdir", StringComparison.OrdinalIgnoreCase))
                {
                    string strDir = strTrim.Substring(nEq + 1).Trim();
                    return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(strIni)), strDir));
                }
            }
            return null;
        }

        private static string FindIni(string strIniKey)
        {
            if (!string.IsNullOrEmpty(strIniKey))
                return File.Exists(strIniKey) ? strIniKey : null;
            string strSqlBase = Environment.GetEnvironmentVariable("SQLBASE");
            if (!string.IsNullOrEmpty(strSqlBase) && File.Exists(Path.Combine(strSqlBase, "sql.ini")))
                return Path.Combine(strSqlBase, "sql.ini");
            Assembly asm = Assembly.GetEntryAssembly();
            if (asm != null)
            {
                string strBeside = Path.Combine(Path.GetDirectoryName(asm.Location), "sql.ini");
                if (File.Exists(strBeside))
                    return strBeside;
            }
            return null;
        }
    }
}
