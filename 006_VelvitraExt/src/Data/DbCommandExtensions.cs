using System.Data.Common;

namespace Velvitra.Ext.Data
{
    /// <summary>
    /// Command helpers that SqlBaseEnv calls on its commands.
    /// </summary>
    public static class DbCommandExtensions
    {
        /// <summary>
        /// Sets the text and replaces the parameters with one per argument, in order.
        /// </summary>
        public static DbCommand InitCmd(this DbCommand cmd, string strCmd, params CmdArg[] args)
        {
            cmd.CommandText = strCmd;
            return cmd.InitCmdParams(args);
        }

        /// <summary>
        /// Replaces the parameters with one per argument, in order. Null args leaves none.
        /// </summary>
        public static DbCommand InitCmdParams(this DbCommand cmd, params CmdArg[] args)
        {
            cmd.Parameters.Clear();
            if (args != null)
            {
                foreach (CmdArg arg in args)
                {
                    DbParameter param = cmd.CreateParameter();
                    param.DbType = arg.DbType;
                    param.Value = arg.Value;
                    cmd.Parameters.Add(param);
                }
            }
            return cmd;
        }

        public static int NextIndex(this DbCommand cmd, string strTable, string strColumn)
        {
            return SqlBaseHelper.NextIndex(cmd.Connection, strTable, strColumn);
        }

        public static bool TableExists(this DbCommand cmd, string strTable)
        {
            return SqlBaseHelper.TableExists(cmd.Connection, cmd.Transaction, strTable);
        }

        public static bool ColumnExists(this DbCommand cmd, string strTable, string strColumn)
        {
            return SqlBaseHelper.ColumnExists(cmd.Connection, cmd.Transaction, strTable, strColumn);
        }
    }
}
