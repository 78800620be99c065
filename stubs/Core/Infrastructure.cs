// Stands in for the maker's infrastructure libraries: Core.Locking, Core.RabbitMqTransport, Core.Serialization,
// Core.Cloud.Storage and Core.RedisStorage.
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using StackExchange.Redis;
using Stubs;

namespace Core.Locking
{
    public interface ILockManager
    {
        Task<IDisposable?> TryAcquire(string key, TimeSpan? expiry = null, TimeSpan? wait = null, TimeSpan? retry = null);
    }

    // In-process lock per key; a lock not disposed runs out after its expiry.
    public sealed class InProcessLockManager : ILockManager
    {
        private readonly ConcurrentDictionary<string, (Guid Owner, DateTime Until)> _locks = new();

        public async Task<IDisposable?> TryAcquire(string key, TimeSpan? expiry = null, TimeSpan? wait = null, TimeSpan? retry = null)
        {
            var owner = Guid.NewGuid();
            var giveUpAt = DateTime.UtcNow + (wait ?? TimeSpan.FromSeconds(10));
            while (true)
            {
                var now = DateTime.UtcNow;
                var taken = _locks.AddOrUpdate(key, _ => (owner, now + (expiry ?? TimeSpan.FromSeconds(5))),
                    (_, held) => held.Until < now ? (owner, now + (expiry ?? TimeSpan.FromSeconds(5))) : held);
                if (taken.Owner == owner)
                    return new Releaser(() => _locks.TryRemove(new KeyValuePair<string, (Guid, DateTime)>(key, taken)));
                if (now > giveUpAt)
                    return null;
                await Task.Delay(retry ?? TimeSpan.FromMilliseconds(20));
            }
        }

        private sealed class Releaser(Action release) : IDisposable
        {
            public void Dispose() => release();
        }
    }
}

namespace Core.RabbitMqTransport
{
    public interface IBusPublisher<in T>
    {
        Task Publish(T message, string? route = null, CancellationToken ct = default);
    }

    // Publishes nowhere: records the message (StubRecords) and logs it with its route.
    public sealed class RecordingBusPublisher<T>(StubRecords records) : IBusPublisher<T>
    {
        public Task Publish(T message, string? route = null, CancellationToken ct = default)
        {
            records.Add("bus", route ?? typeof(T).Name, message);
            return Task.CompletedTask;
        }
    }
}

namespace Core.Serialization
{
    public interface IJsonObjectConverter<T>
    {
        string Serialize(T value);
        T Deserialize(string json);
    }

    public sealed class NewtonsoftJsonObjectConverter<T> : IJsonObjectConverter<T>
    {
        public string Serialize(T value) => JsonConvert.SerializeObject(value);
        public T Deserialize(string json) => JsonConvert.DeserializeObject<T>(json)!;
    }
}

namespace Core.Cloud.Storage
{
    public interface IAssetManager
    {
        Task<Uri> SavePublic(string name, byte[] data, string mimeType);
    }

    // Saves into the local folder Stubs:AssetsPath and answers the file's URI.
    public sealed class LocalFolderAssetManager(IConfiguration configuration) : IAssetManager
    {
        public async Task<Uri> SavePublic(string name, byte[] data, string mimeType)
        {
            var folder = Path.GetFullPath(configuration["Stubs:AssetsPath"] ?? Path.Combine(Path.GetTempPath(), "stub-assets"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            await File.WriteAllBytesAsync(path, data);
            return new Uri(path);
        }
    }
}

namespace Core.RedisStorage
{
    public interface IRedisDatabaseProvider
    {
        IDatabase GetDatabase(int db = -1);
    }

    public sealed class RedisDatabaseProvider(IConfiguration configuration) : IRedisDatabaseProvider
    {
        private readonly Lazy<ConnectionMultiplexer> _connection =
            new(() => ConnectionMultiplexer.Connect(configuration.GetConnectionString("Redis")!));

        public IDatabase GetDatabase(int db = -1) => _connection.Value.GetDatabase(db);
    }
}

namespace Stubs
{
    public sealed record StubRecord(string Kind, string Route, object? Payload);

    // What the stand-ins were given (bus messages, accruals, HTTP requests to the stand-in server), readable by a test.
    public sealed class StubRecords(ILogger<StubRecords> logger)
    {
        private readonly ConcurrentQueue<StubRecord> _items = new();

        public IReadOnlyCollection<StubRecord> Items => _items.ToArray();

        public void Add(string kind, string route, object? payload)
        {
            _items.Enqueue(new StubRecord(kind, route, payload));
            logger.LogInformation("{Kind} {Route} {Payload}", kind, route, JsonConvert.SerializeObject(payload));
        }
    }
}
