/*
 * A versioned cache kept in Redis and shared by every process connected to the same server: its
 * entries stand in one hash and its version in one string, both named from the cache's Key.
 * Values are stored as JSON.
 */
using StackExchange.Redis;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Sellerix.Redis.Cache
{
    public abstract class BaseCache<TKey, TValue>
    {
        /// <summary>
        /// The cache's own key, which keeps caches apart in Redis.
        /// </summary>
        protected abstract byte Key { get; }

        /// <summary>
        /// The Redis hash that holds the entries.
        /// </summary>
        private RedisKey EntriesKey => "BaseCache:" + Key;

        /// <summary>
        /// The Redis string that holds the version.
        /// </summary>
        private RedisKey VersionKey => "BaseCache:" + Key + ":version";

        /// <summary>
        /// Replaces the whole content with the dictionary when newVersion is above the stored
        /// version; otherwise changes nothing, sets count to 0 and returns false.
        /// </summary>
        public bool TryUpdate(IDictionary<TKey, TValue> dictionary, IDatabase redis, int newVersion, out int count)
        {
            count = 0;
            RedisValue stored = redis.StringGet(VersionKey);
            if (stored.HasValue && (int)stored >= newVersion)
            {
                return false;
            }
            HashEntry[] entries = dictionary.Select(x => new HashEntry(Field(x.Key), JsonSerializer.Serialize(x.Value))).ToArray();
            ITransaction transaction = redis.CreateTransaction();
            // Fails if another process changed the version since it was read.
            transaction.AddCondition(stored.HasValue ? Condition.StringEqual(VersionKey, stored) : Condition.KeyNotExists(VersionKey));
            transaction.KeyDeleteAsync(EntriesKey);
            transaction.HashSetAsync(EntriesKey, entries);
            transaction.StringSetAsync(VersionKey, newVersion);
            if (!transaction.Execute())
            {
                return false;
            }
            count = entries.Length;
            return true;
        }

        /// <summary>
        /// Reads the value stored for the key; false when there is none.
        /// </summary>
        public bool TryGet(TKey key, out TValue value, IDatabase redis)
        {
            RedisValue stored = redis.HashGet(EntriesKey, Field(key));
            value = stored.HasValue ? JsonSerializer.Deserialize<TValue>((string)stored) : default(TValue);
            return stored.HasValue;
        }

        /// <summary>
        /// True when a value is stored for the key.
        /// </summary>
        public bool ContainsKey(TKey key, IDatabase redis) => redis.HashExists(EntriesKey, Field(key));

        /// <summary>
        /// The hash field that a key is stored under.
        /// </summary>
        private static RedisValue Field(TKey key) => JsonSerializer.Serialize(key);
    }
}
