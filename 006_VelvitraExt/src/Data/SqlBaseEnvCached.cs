/*
 * Takes a locked entry from the shared SqlBaseEnvCache singleton through GetEnv and keeps it until
 * Dispose, which releases it once; later Dispose calls return early because the field is cleared.
 */
using System;
namespace Velvitra.Ext.Data
{
    public class SqlBaseEnvCached : ISqlBaseEnvHolder, IDisposable
    {
        SqlBaseEnvCache.Env _env;
        public SqlBaseEnvCached(string strConn, bool bConnectionString)
        {
            _env = SqlBaseEnvCache.Instance.GetEnv(strConn, bConnectionString);
        }
        public SqlBaseEnv V => _env.V;
        public void Dispose()
        {
            if (_env == null)
                return;
            _env.Dispose();
            _env = null;
        }
    }
}
