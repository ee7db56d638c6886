/*
 * Stores each logged entity's JSON in Redis under a key built from its id and the context's
 * current tick. The connection is opened lazily from the options on first use, and the database
 * handle is then taken from it. Entities that have a position go into a geo set; the rest are
 * written as plain strings.
 */
using Mars.Core.Model;
using Mars.Interfaces.Environments;
using Mars.Interfaces.Model;
using Mars.Interfaces.Model.Options;
using StackExchange.Redis;

namespace Mars.Core.Data.Wrapper
{
    internal class RedisWrapper : AbstractWrapper<RedisOptions>
    {
        private ConnectionMultiplexer _connections;
        private IDatabase _database;

        public RedisWrapper(IConfigLoader config, ISerializerManager serializer) 
            : base(config, serializer)
        {
        }

        public IDatabase Database
        {
            // The first access connects and caches the database, unless one was already supplied
            // through the internal setter.
            get => _database ??= Connections.GetDatabase();
            internal set => _database = value;
        }

        private ConnectionMultiplexer Connections
        {
            get
            {
                return _connections ??= GetConnection();
            }
        }

        protected override void WriteEntityResult(long currentTick, IGeneratedEntityLogger proxy)
        {
            Position position = proxy.Position;
            string key = $"{proxy.IdString}_{proxy.Context.CurrentTick}";
            string json = proxy.SerializeToJson();

            // The geo set uses the JSON as its member, so the same JSON at a new position replaces
            // the earlier position.
            if (position != null)
            { 
                Database.GeoAdd(key, position.X, position.Y, json);
            }
            else
            {
                // With fire-and-forget, the call returns without waiting for Redis to reply.
                Database.StringSet(
                    key, 
                    json, 
                    flags: CommandFlags.FireAndForget);
            }
        }

        private ConnectionMultiplexer GetConnection()
        {
            // KeepAlive is given in seconds.
            var options = new ConfigurationOptions
            {
                EndPoints =
                {
                    $"{Options.Host}:{Options.Port}"
                },
                User = Options.HostUserName,
                KeepAlive = 10,
                Password = Options.HostPassword,
                Ssl = Options.Encrypt
            };

            return ConnectionMultiplexer.Connect(options);
        }
    }
}
