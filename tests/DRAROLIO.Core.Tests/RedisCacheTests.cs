/*
 * Tests RedisCacheManager against a real Redis server. Each result is read back through a separate
 * StackExchange.Redis connection. The tests cover set, get, existence and invalidation with a TTL,
 * writing null, clearing by prefix, and a connection retried after a failed first use. Keys carry
 * a fresh Guid so tests and runs do not collide.
 */
using System;
using System.Collections.Generic;
using DRAROLIO.Core.Cache;
using StackExchange.Redis;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class RedisCacheTests
    {
        /// <summary>
        /// Covers a non-ASCII string, a list, a DateTime and a null property in one round trip.
        /// </summary>
        public class Item
        {
            public string Name { get; set; }
            public List<int> Values { get; set; }
            public DateTime When { get; set; }
            public string Empty { get; set; }
        }

        /// <summary>
        /// ClearWithPrefix is protected: a caller reaches it through a subclass.
        /// </summary>
        private class PrefixCache : RedisCacheManager
        {
            public static void Clear(string prefix) => ClearWithPrefix(prefix);
        }

        // A second connection checks what RedisCacheManager left on the server itself, so that
        // the in-memory contingency cannot pass for Redis.
        private static readonly IDatabase Server = ConnectionMultiplexer.Connect("127.0.0.1:6379").GetDatabase();

        public RedisCacheTests() => TestSettings.Apply();

        [Fact]
        public void SetGetIsSetInvalidate_RoundTripsThroughRedisWithTtl()
        {
            var key = "rt_" + Guid.NewGuid().ToString("N");
            var item = new Item { Name = "Año", Values = new List<int> { 1, 2, 3 }, When = new DateTime(2020, 5, 6, 7, 8, 9) };

            RedisCacheManager.Set(key, item, TimeSpan.FromMinutes(5));

            var ttl = Server.KeyTimeToLive(key);
            // Right after Set, the remaining TTL must be above four minutes and at most five, so
            // the expiry reached Redis.
            Assert.True(ttl > TimeSpan.FromMinutes(4) && ttl <= TimeSpan.FromMinutes(5), $"TTL {ttl}");
            Assert.True(RedisCacheManager.IsSet(key));
            var read = RedisCacheManager.Get<Item>(key);
            Assert.Equal("Año", read.Name);
            Assert.Equal(new[] { 1, 2, 3 }, read.Values);
            // The DateTime must come back as the same value after serialization.
            Assert.Equal(item.When, read.When);
            Assert.Null(read.Empty);

            RedisCacheManager.Invalidate(key);
            Assert.False(RedisCacheManager.IsSet(key));
            Assert.False(Server.KeyExists(key));
            Assert.Null(RedisCacheManager.Get<Item>(key));
        }

        /// <summary>
        /// Run in a domain of its own, where no connection is made yet: the first use finds no
        /// Redis, the next one is given Redis and stores the key there.
        /// </summary>
        private static void FirstUseWithoutRedis()
        {
            // A static method run by DoCallBack takes no arguments, so the key arrives through the
            // domain's data.
            var key = (string)AppDomain.CurrentDomain.GetData("key");
            // Port 6390 with a 300 ms connect timeout finds no server, so the first Set has no
            // Redis. The second Apply restores the normal settings before the next Set.
            TestSettings.Apply(new Dictionary<string, string> { ["ConnectionStrings:Redis"] = "127.0.0.1:6390,connectTimeout=300" });
            RedisCacheManager.Set(key, "uno", TimeSpan.FromMinutes(1));
            TestSettings.Apply();
            RedisCacheManager.Set(key, "dos", TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void Connection_IsTriedAgainAfterAFailedFirstUse()
        {
            var key = "retry_" + Guid.NewGuid().ToString("N");
            // A new AppDomain has its own static state, so RedisCacheManager there has made no
            // connection yet.
            var domain = AppDomain.CreateDomain("redis-retry", null, AppDomain.CurrentDomain.SetupInformation);
            domain.SetData("key", key);
            domain.DoCallBack(FirstUseWithoutRedis);

            // The value is stored as JSON, hence the quotes around dos.
            Assert.Equal("\"dos\"", (string)Server.StringGet(key));
        }

        [Fact]
        public void Set_NullInvalidatesTheKey()
        {
            var key = "null_" + Guid.NewGuid().ToString("N");
            RedisCacheManager.Set(key, "value", TimeSpan.FromMinutes(1));
            // Writing null removes the key rather than storing a null value.
            RedisCacheManager.Set<string>(key, null, TimeSpan.FromMinutes(1));
            Assert.False(Server.KeyExists(key));
        }

        [Fact]
        public void ClearWithPrefix_RemovesOnlyPrefixUnderscoreKeys()
        {
            var prefix = "pf" + Guid.NewGuid().ToString("N");
            RedisCacheManager.Set(prefix + "_a", 1, TimeSpan.FromMinutes(1));
            RedisCacheManager.Set(prefix + "_b", 2, TimeSpan.FromMinutes(1));
            // No underscore follows the prefix here, so this key must survive the clear.
            RedisCacheManager.Set(prefix + "x", 3, TimeSpan.FromMinutes(1));

            PrefixCache.Clear(prefix);

            Assert.False(Server.KeyExists(prefix + "_a"));
            Assert.False(Server.KeyExists(prefix + "_b"));
            Assert.True(Server.KeyExists(prefix + "x"));
            // The surviving key still reads back as its stored int.
            Assert.Equal(3, RedisCacheManager.Get<int>(prefix + "x"));
        }
    }
}
