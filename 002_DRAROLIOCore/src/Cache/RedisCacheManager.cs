/*
 * Keeps typed values in Redis as JSON strings and falls back to the in-process CacheManager while
 * contingencyMode is set. Every failed call goes through HandleError. HandleError counts errors
 * against a stopwatch window. When errors per minute pass MAX_ERRPM, it turns on contingency and
 * starts a one-shot 20-minute timer, and that timer turns it off again. A repeating 5-minute timer
 * clears the count while things are healthy. All of this state is static, so it is shared by every
 * thread and caller in the process.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Threading;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using DRAROLIO.Core.Logging;
using StackExchange.Redis;

namespace DRAROLIO.Core.Cache
{
    public class RedisCacheManager
    {
        /// <summary>
        /// The errors-per-minute level that, once passed, switches every call to the memory cache.
        /// </summary>
        private const int MAX_ERRPM = 100;
        /// <summary>
        /// How long contingency lasts before Timer_Elapsed sends calls back to Redis.
        /// </summary>
        private const int COOLDOWN_PERIOD_MINUTES = 20;

        /// <summary>
        /// Measures the window that errorCount is averaged over; it is restarted together with the
        /// count being reset.
        /// </summary>
        private static Stopwatch stopWatch = new Stopwatch();
        private static int errorCount = 0;
        /// <summary>
        /// Each public method reads this flag first to choose between the memory cache and Redis.
        /// </summary>
        private static bool contingencyMode = false;

        private static System.Timers.Timer cooldownTimer;
        private static System.Timers.Timer resetTimer;

        /// <summary>
        /// Lazy so the connection is made on first use and is shared; a connection that fails is
        /// not kept, so the next use tries again. TLS 1.2 is forced on the parsed settings.
        /// </summary>
        private static Lazy<ConnectionMultiplexer> lazyConnection = new Lazy<ConnectionMultiplexer>(() =>
        {
            var config = ConfigurationOptions.Parse(Config.GetConnectionString("Redis"));
            config.SslProtocols = SslProtocols.Tls12;
            return ConnectionMultiplexer.Connect(config);
        }, LazyThreadSafetyMode.PublicationOnly);

        /// <summary>
        /// Starts the error window and the reset timer once, before first use. A
        /// System.Timers.Timer repeats by default, so the reset check runs every 5 minutes.
        /// </summary>
        static RedisCacheManager()
        {
            stopWatch.Start();
            resetTimer = new System.Timers.Timer();
            resetTimer.Elapsed += new ElapsedEventHandler(ResetTimer_Elapsed);
            resetTimer.Interval = 1000 * 60 * 5; // 5 minutes
            resetTimer.Start();
        }

        private static void ResetTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The count is kept during contingency or while the rate is high. For example, 600
            // errors in 5 minutes is 120 per minute, so the count keeps growing toward contingency
            // instead of being wiped.
            if (!contingencyMode && ErrorsPerMinute < MAX_ERRPM)
            {
                errorCount = 0;
                stopWatch.Restart();
            }
        }

        private static ConnectionMultiplexer Connection
        {
            get
            {
                return lazyConnection.Value;
            }
        }

        private static IDatabase Cache
        {
            get
            {
                // Each access asks the shared connection for its default database.
                return Connection.GetDatabase();
            }
        }
        public static T Get<T>(string key)
        {
            try
            {
                if (contingencyMode)
                {
                    return CacheManager.Get<T>(key);
                }

                // A missing key gives a null RedisValue, which casts to a null string and so
                // returns default(T).
                var json = (string)Cache.StringGet(key);

                return json != null ? JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings()
                {
                    DefaultValueHandling = DefaultValueHandling.Include,
                    NullValueHandling = NullValueHandling.Include
                }) : default(T);
            }
            catch (Exception ex)
            {
                // A failure also answers default(T), so callers see it the same as a cache miss.
                HandleError(ex);
                return default(T);
            }
        }

        /// <summary>
        /// The optional resolver only shapes the JSON written to Redis. In contingency the object
        /// is stored as is, and cacheTime becomes the Redis key expiry.
        /// </summary>
        public static void Set<T>(string key, T data, TimeSpan cacheTime, DefaultContractResolver resolver = null)
        {
            try
            {
                if (data != null)
                {
                    if (contingencyMode)
                    {
                        CacheManager.Set<T>(key, data, cacheTime);
                    }
                    else
                    {
                        var json = JsonConvert.SerializeObject(data, Formatting.None, new JsonSerializerSettings()
                        {
                            DefaultValueHandling = DefaultValueHandling.Include,
                            NullValueHandling = NullValueHandling.Include,
                            ContractResolver = resolver
                        });

                        Cache.StringSet(key, json, cacheTime);
                    }
                }
                else
                {
                    Invalidate(key);
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }

        public static bool IsSet(string key)
        {
            try
            {
                if (contingencyMode)
                {
                    return CacheManager.IsSet(key);
                }
                return Cache.KeyExists(key);
            }
            catch (Exception ex)
            {
                HandleError(ex);
                // A failure answers false, as if the key were absent.
                return false;
            }
        }

        /// <summary>
        /// Sets the key only when it is absent, checking and setting in one step, and tells whether
        /// it did. An error counts toward contingency and answers true, as a failed IsSet lets the
        /// caller go on.
        /// </summary>
        public static bool SetIfNotExists<T>(string key, T data, TimeSpan cacheTime)
        {
            try
            {
                if (contingencyMode)
                {
                    // Writes straight to MemoryCache.Default, the same store CacheManager reads,
                    // so contingency Get and IsSet see it. Add returns false when the key already
                    // exists.
                    return System.Runtime.Caching.MemoryCache.Default.Add(key, data, DateTimeOffset.Now + cacheTime);
                }
                return Cache.StringSet(key, JsonConvert.SerializeObject(data), cacheTime, When.NotExists);
            }
            catch (Exception ex)
            {
                HandleError(ex);
                return true;
            }
        }

        /// <summary>
        /// If the first attempt throws, a second delete goes to Redis whichever mode is active.
        /// Only a failure of that second attempt is counted by HandleError.
        /// </summary>
        public static void Invalidate(string key)
        {
            try
            {
                if (contingencyMode)
                {
                    CacheManager.Invalidate(key);
                }
                else
                {
                    Cache.KeyDelete(key);
                }
            }
            catch
            {
                // No sale al primer intento? Reintentamos
                try
                {
                    Cache.KeyDelete(key);
                }
                catch (Exception ex)
                {
                    HandleError(ex);
                }
            }
        }

        /// <summary>
        /// In Redis mode only the server behind the first endpoint is scanned. Keys matching
        /// prefix_* are read in pages of 250 and then removed with one multi-key delete.
        /// </summary>
        protected static void ClearWithPrefix(string prefix)
        {
            try
            {
                if (contingencyMode)
                {
                    CacheManager.ClearWithPrefix(prefix);
                }
                else
                {
                    EndPoint endPoint = Connection.GetEndPoints()[0];
                    IServer server = Connection.GetServer(endPoint);
                    if (server != null)
                    {
                        RedisKey[] keys = server.Keys(pattern: prefix + "_*", pageSize: 250).ToArray();
                        Cache.KeyDelete(keys);
                    }
                }
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }

        /// <summary>
        /// Average since the stopwatch last restarted, e.g. 150 errors over 1.2 minutes gives 125,
        /// which is over the limit. Within the first minute the count itself is the rate, so a
        /// single error right after a restart does not trip it.
        /// </summary>
        private static double ErrorsPerMinute
        {
            get { return errorCount / Math.Max(stopWatch.Elapsed.TotalMinutes, 1); }
        }

        private static void HandleError(Exception ex)
        {
            // Interlocked keeps concurrent failures from losing counts.
            Interlocked.Increment(ref errorCount);

            Logger.Instance.Error(ex, "REDIS", $"Cantidad de contingencyMode: {(contingencyMode ? 1 : 0)} Errores: {ErrorsPerMinute}", true);

            // Each error past the limit, e.g. 101 errors within the first minute, sets contingency
            // and starts a fresh one-shot cooldown timer.
            if (ErrorsPerMinute > MAX_ERRPM)
            {
                Logger.Instance.Info($"Entrando a modo contingencia Errores por minuto: {ErrorsPerMinute}, Max: {MAX_ERRPM}", "REDIS", true);

                contingencyMode = true;

                cooldownTimer = new System.Timers.Timer();
                // AutoReset false makes the cooldown fire once rather than every 20 minutes.
                cooldownTimer.AutoReset = false;
                cooldownTimer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
                cooldownTimer.Interval = 1000 * 60 * COOLDOWN_PERIOD_MINUTES;
                cooldownTimer.Start();
            }
        }

        private static void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                Logger.Instance.Info($"Terminando periodo de contingencia a los {COOLDOWN_PERIOD_MINUTES} minutos", "REDIS", true);
                // The window and count are reset along with clearing the flag, so errors from
                // before contingency cannot trip it again right away.
                stopWatch.Restart();
                errorCount = 0;
                contingencyMode = false;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "REDIS");
            }
            finally
            {
                Logger.Instance.Info("Finish periodo de contingencia", "REDIS", true);
            }
        }
    }
}
