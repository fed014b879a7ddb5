/*
 * Static helpers over the process-wide MemoryCache.Default, shared by every caller in the process.
 * Set adds items with an absolute expiry counted from the local clock, and a null value removes
 * the key instead. Get returns default(T) for a missing key. ClearWithPrefix first gathers the
 * matching keys and then removes them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace DRAROLIO.Core.Cache
{
    public class CacheManager
    {
        static ObjectCache Cache
        {
            get { return MemoryCache.Default; }
        }
        public static T Get<T>(string key)
        {
            // A missing key yields default(T), e.g. null or 0. A stored value of another type
            // makes the cast below throw.
            if (!Cache.Contains(key)) return default(T);

            return (T)Cache[key];
        }

        public static void Set<T>(string key, T data, TimeSpan cacheTime)
        {
            // Null data cannot be cached, so it removes any existing entry instead.
            if (data != null)
            {
                CacheItemPolicy policy = new CacheItemPolicy
                {
                    AbsoluteExpiration = System.DateTime.Now + cacheTime
                };

                Cache.Set(new CacheItem(key, data), policy);
            }
            else
            {
                Invalidate(key);
            }
        }

        public static bool IsSet(string key)
        {
            return (Cache[key] != null);
        }

        public static void Invalidate(string key)
        {
            Cache.Remove(key);
        }

        public static void ClearWithPrefix(string prefix)
        {
            List<string> itemsToRemove = new List<string>();

            // The prefix is matched together with "_", so "user" removes "user_5" but not
            // "username".
            foreach (var item in Cache)
            {
                if (item.Key.StartsWith(prefix + "_"))
                {
                    itemsToRemove.Add(item.Key);
                }
            }

            foreach (var key in itemsToRemove)
            {
                Invalidate(key);
            }
        }
    }
}
