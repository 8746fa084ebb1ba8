using Velvitra.Ext.Data;

namespace Velvitra.Ralmevo.Data
{
  /// <summary>
  /// Singleton lookups about the database itself.
  /// </summary>
  public class Common
  {
    private static readonly Common _instance = new Common();

    public static Common Instance
    {
      get { return _instance; }
    }

    private Common()
    {
    }

    /// <summary>
    /// The version of the database schema in RELEASE.VERSION, 0 when there is none.
    /// </summary>
    public decimal GetDbVersion(SqlBaseEnv v)
    {
      if (!v.TableExists("RELEASE"))
        return 0;
      object o = v.InitCmd("select max(VERSION) from RELEASE").ExecScalar();
      return o == null ? 0 : SqlBaseHelper.ToDecimal(o);
    }
  }
}
