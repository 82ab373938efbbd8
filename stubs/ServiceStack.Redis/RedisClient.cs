// Stand-in for ServiceStack.Redis, which no registry here serves: only the members that RedisOutObj calls,
// handing the work on to StackExchange.Redis against a real Redis server ("host:port").
using StackExchange.Redis;
using System;

namespace ServiceStack.Redis
{
    public class RedisClientManagerConfig
    {
        public bool AutoStart { get; set; }
        public int MaxWritePoolSize { get; set; }
        public int MaxReadPoolSize { get; set; }
        public int DefaultDb { get; set; }
    }

    /// <summary>
    /// One connection to the read-write host, shared by the clients it hands out.
    /// </summary>
    public class PooledRedisClientManager
    {
        private readonly string _host;
        private readonly int _db;
        private ConnectionMultiplexer _connection;

        public int ConnectTimeout { get; set; }
        public int SocketSendTimeout { get; set; }
        public int SocketReceiveTimeout { get; set; }

        /// <summary>
        /// Only the first read-write host and DefaultDb are used. Read-only hosts and pool sizes
        /// are ignored, unlike ServiceStack, which pools clients over them.
        /// </summary>
        public PooledRedisClientManager(string[] readWriteHosts, string[] readOnlyHosts, RedisClientManagerConfig config)
        {
            _host = readWriteHosts[0];
            _db = config.DefaultDb;
        }

        public RedisClient GetClient()
        {
            lock (this)
            {
                if (_connection == null)
                {
                    var options = ConfigurationOptions.Parse(_host);
                    options.ConnectTimeout = ConnectTimeout;
                    options.SyncTimeout = Math.Max(SocketSendTimeout, SocketReceiveTimeout);
                    _connection = ConnectionMultiplexer.Connect(options);
                }
            }
            return new RedisClient(_connection.GetDatabase(_db));
        }
    }

    public class RedisClient : IDisposable
    {
        private readonly IDatabase _db;

        internal RedisClient(IDatabase db)
        {
            _db = db;
        }

        public bool Set<T>(string key, T value)
        {
            return _db.StringSet(key, Convert.ToString(value));
        }

        public bool Set<T>(string key, T value, TimeSpan expiresIn)
        {
            return _db.StringSet(key, Convert.ToString(value), expiresIn);
        }

        public bool AddItemToSortedSet(string setId, string value, double score)
        {
            return _db.SortedSetAdd(setId, value, score);
        }

        public string GetValue(string key)
        {
            return _db.StringGet(key);
        }

        /// <summary>
        /// The connection stays with the manager for the next client.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
