namespace Velvitra.Ext.Data
{
    /// <summary>
    /// Something that holds a SqlBaseEnv: its own (SqlBaseEnvInst) or one from the cache
    /// (SqlBaseEnvCached).
    /// </summary>
    public interface ISqlBaseEnvHolder
    {
        SqlBaseEnv V { get; }
    }
}
