using System;
using System.Collections.Generic;

using System.Threading;
namespace Velvitra.Ext.Data
{
    /// <summary>
    /// Process-wide cache holding one SqlBaseEnv per connection string. Each Env handed out holds
    /// that entry's mutex until it is disposed, so only one caller at a time uses a given
    /// connection.
    /// </summary>
    public class SqlBaseEnvCache
    {
        /// <summary>
        /// Pairs a SqlBaseEnv with the mutex that serializes its users. Disposing closes the mutex
        /// and disposes the environment.
        /// </summary>
        internal class CacheEntry : IDisposable
        {
            readonly Mutex _mutex;
            internal SqlBaseEnv Env { get; }
            public CacheEntry(SqlBaseEnv env)
            {
                _mutex = new Mutex();
                Env = env;
            }
            /// <summary>
            /// Must run on the thread that called Lock, because a Mutex is owned per thread.
            /// </summary>
            public void ReleaseLock()
            {
                _mutex.ReleaseMutex();
            }
            /// <summary>
            /// Blocks until every other Env for this entry is disposed. The same thread may enter
            /// again, since a Mutex is reentrant.
            /// </summary>
            public void Lock()
            {
                _mutex.WaitOne();
            }
            #region IDisposable Members
            public void Dispose()
            {
                _mutex.Close();
                Env.Dispose();
            }
            #endregion

        }
        /// <summary>
        /// CleanUp sets this to null, and Instance returns null afterwards.
        /// </summary>
        private static SqlBaseEnvCache _instance;
        private readonly Mutex _mutexCache;
        private readonly Dictionary<string, CacheEntry> _dictConn = new Dictionary<string, CacheEntry>(4);
        static SqlBaseEnvCache()
        {
            _instance = new SqlBaseEnvCache();
        }
        public static SqlBaseEnvCache Instance => _instance;
        /// <summary>
        /// Disposes every cached environment and drops the instance. A later GetEnv through
        /// Instance finds no cache.
        /// </summary>
        public static void CleanUp()
        {
            if (_instance != null)
            {
                // lock uses the Mutex object as a plain monitor, the same one GetEnv locks, so no
                // entry can be added while disposal runs.
                lock (_instance._mutexCache)
                {
                    foreach (CacheEntry entry in _instance._dictConn.Values)
                    {
                        entry.Dispose();
                    }
                }
                _instance = null;
            }
        }
        private SqlBaseEnvCache()
        {
            _mutexCache = new Mutex();
        }
        /// <summary>
        /// strConn is the dictionary key, so strings that differ only in spelling get separate
        /// connections. A busy entry is waited for after the cache lock is released, so the holder
        /// of that entry can still get other connections.
        /// </summary>
        public Env GetEnv(string strConn, bool bConnectionString)
        {
            CacheEntry entry;
            lock (_mutexCache)
            {
                if (!_dictConn.TryGetValue(strConn, out entry))
                {
                    entry = new CacheEntry(new SqlBaseEnv(strConn, bConnectionString));
                    _dictConn[strConn] = entry;
                }
            }
            // Waits for the previous holder to release the entry before the transaction state is
            // read.
            entry.Lock();
            try
            {
                if (entry.Env.Trans == null)
                {
                    entry.Env.BeginTransaction();
                }
                // The Env constructor also starts a transaction if none is open.
                return new Env(entry);
            }
            catch
            {
                // No Env is handed out, so the entry is released again.
                entry.ReleaseLock();
                throw;
            }
        }
        /// <summary>
        /// Same as GetEnv with bConnectionString set to true.
        /// </summary>
        public Env this[String strConn]
        {
            get {
                return GetEnv(strConn, true);
            }
        }
        /// <summary>
        /// Handle to a locked cache entry. Dispose rolls back any open transaction and releases the
        /// lock, so it must be called on the thread that obtained the Env.
        /// </summary>
        public class Env : IDisposable
        {
            private readonly CacheEntry _entry;
            public SqlBaseEnv V => _entry.Env;
            internal Env(CacheEntry entry)
            {
                _entry = entry;
                if (_entry.Env.Trans == null)
                {
                    _entry.Env.BeginTransaction();
                }
            }
            public void Dispose()
            {
                try
                {
                    // Wenn Transaktion nicht geschlossen, dann jetzt schließen
                    if (_entry.Env.Trans != null)
                    {
                        try
                        {
                            // Work that was not committed is discarded, so callers must commit
                            // before disposing.
                            _entry.Env.Rollback(); // Keine Transaktion, Rollback spart Netzwerk Roundtrips, falls das nicht genutzt wird.
                        }
                        catch (System.IO.IOException)
                        {
                            // On a broken connection the transaction is only forgotten locally, so
                            // the next Env starts a fresh one.
                            _entry.Env.ClearTransaction();
                            // ignore it....
                        }
                        catch
                        {
                            // Any other failure releases the entry too, then goes to the caller.
                            _entry.ReleaseLock();
                            throw;
                        }
                    }
                    // ReleaseMutex throws ApplicationException when this thread does not own the
                    // mutex. The catch below swallows that.
                    _entry.ReleaseLock();
                }
                catch (ApplicationException)
                {
                    // Ignorieren....
                }
            }
        }
    }
}
