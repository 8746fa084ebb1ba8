/*
 * Owns a private SqlBaseEnv created per instance, outside the shared cache; Dispose disposes it
 * once and clears the field, so repeated calls do nothing.
 */
using System;
namespace Velvitra.Ext.Data
{
    public class SqlBaseEnvInst : ISqlBaseEnvHolder, IDisposable
    {
        SqlBaseEnv _v;
        public SqlBaseEnvInst(string strConn, bool bConnectionString)
        {
            _v = new SqlBaseEnv(strConn, bConnectionString);
        }
        public SqlBaseEnv V => _v;
        public void Dispose()
        {
            if (_v == null)
                return;
            _v.Dispose();
            _v = null;
        }
    }
}
