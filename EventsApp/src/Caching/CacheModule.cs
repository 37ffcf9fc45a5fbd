/*
 * A two-level cache keyed by string. Each entry holds a value in memory plus its JSON, and a copy
 * of the entry is written to a file named by MD5.GetMd5String of the key, so the constructor can
 * reload it after a restart. Get hands out a CacheOperation that reads through TryRead and, when
 * that yields nothing, calls the fetch function and stores the result through Set. All file writes
 * and deletes go through one semaphore, so only one runs at a time. LastModified drives expiry,
 * checked against a max age and against CacheExpirationResetPoint.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AppCore.Interfaces;
using Newtonsoft.Json;

namespace Caching
{
    /// <summary>
    /// Keeps each value in memory and as a JSON file in the cache folder, so cached data outlives a
    /// restart and can be served offline. Entries written before CacheExpirationResetPoint count
    /// as expired but can still be a fallback.
    /// </summary>
    public class CacheModule : ICacheModule
    {
        public IAppCoreContext Context { get; set; }

        /// <summary>
        /// Entries last modified before this point fail TryRead when it honours the reset point;
        /// the default MinValue expires nothing.
        /// </summary>
        public DateTime CacheExpirationResetPoint { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Shape of each file: Key, LastModified and Json (the serialized value) are persisted.
        /// Value is the deserialized object and is never written, so after a restart TryRead
        /// rebuilds it lazily from Json.
        /// </summary>
        internal class Entry
        {
            public string Key;
            public DateTime LastModified;
            public string Json;
            [JsonIgnore]
            public object Value;
        }

        private readonly ConcurrentDictionary<string, Entry> _entries = new ConcurrentDictionary<string, Entry>();
        private readonly SemaphoreSlim _diskLock = new SemaphoreSlim(1, 1);
        private readonly string _folder;

        public CacheModule(ILocalStorageAppModule storage)
        {
            _folder = storage.GetAbsoluteFullPath(StorageType.Cache, "appcache");
            Directory.CreateDirectory(_folder);
            // Loads every stored entry at startup; a later file with the same Key overwrites the
            // earlier one in the dictionary.
            foreach (var file in Directory.GetFiles(_folder, "*.json"))
            {
                try
                {
                    var entry = JsonConvert.DeserializeObject<Entry>(File.ReadAllText(file));
                    if (entry?.Key != null)
                        _entries[entry.Key] = entry;
                }
                catch (Exception)
                {
                    // An unreadable file is a lost entry: it is dropped.
                    File.Delete(file);
                }
            }
        }

        public ICacheOperation<T> Get<T>(string cacheKey, Func<CancellationToken, Task<T>> fetchFunction) where T : class
        {
            return new CacheOperation<T>(this, cacheKey, fetchFunction);
        }

        public async Task Set<T>(string cacheKey, T value) where T : class
        {
            // A null value removes the entry instead of caching null, and the key then also acts
            // as a wildcard pattern.
            if (value == null)
            {
                await InvalidateCacheFor(cacheKey);
                return;
            }
            var entry = new Entry { Key = cacheKey, LastModified = DateTime.Now, Value = value };
            try
            {
                // If serialization fails, Json stays null, so the entry lives only in memory and
                // write skips the disk.
                entry.Json = JsonConvert.SerializeObject(value);
            }
            catch (JsonException)
            {
                // Kept in memory only.
            }
            _entries[cacheKey] = entry;
            await write(entry);
        }

        public async Task InvalidateCacheFor(string cacheKey)
        {
            // A "*" in the key matches any text, e.g. "app_pages_root_ch_*".
            var pattern = new Regex("^" + Regex.Escape(cacheKey).Replace("\\*", ".*") + "$");
            // ToArray snapshots the matching keys first, so removals do not disturb the
            // enumeration.
            foreach (var key in _entries.Keys.Where(k => pattern.IsMatch(k)).ToArray())
            {
                _entries.TryRemove(key, out _);
                await _diskLock.WaitAsync();
                try
                {
                    File.Delete(pathFor(key));
                }
                finally
                {
                    _diskLock.Release();
                }
            }
        }

        public void SetLastModified(string cacheKey, DateTime lastModified)
        {
            if (_entries.TryGetValue(cacheKey, out var entry))
            {
                entry.LastModified = lastModified;
                // Blocks the caller until the file is rewritten; an entry without Json only
                // changes in memory.
                write(entry).GetAwaiter().GetResult();
            }
        }

        public DateTime GetLastModified(string cacheKey)
        {
            return _entries.TryGetValue(cacheKey, out var entry) ? entry.LastModified : DateTime.MinValue;
        }

        /// <summary>
        /// The cached value when one exists and its age is within maxAge (TimeSpan.Zero: any age).
        /// </summary>
        internal bool TryRead<T>(string cacheKey, TimeSpan maxAge, bool honourResetPoint, out T value) where T : class
        {
            value = null;
            if (!_entries.TryGetValue(cacheKey, out var entry))
                return false;
            // With maxAge of one hour, an entry written 90 minutes ago fails; TimeSpan.Zero skips
            // the age check.
            if (maxAge != TimeSpan.Zero && DateTime.Now - entry.LastModified > maxAge)
                return false;
            if (honourResetPoint && entry.LastModified < CacheExpirationResetPoint)
                return false;
            // The in-memory Value is used when it is already a T. Otherwise Json is deserialized
            // as T and kept in Value, so the next read skips parsing. Missing, null or unparsable
            // Json counts as a miss.
            if (!(entry.Value is T typed))
            {
                try
                {
                    typed = entry.Json == null ? null : JsonConvert.DeserializeObject<T>(entry.Json);
                }
                catch (JsonException)
                {
                    typed = null;
                }
                if (typed == null)
                    return false;
                entry.Value = typed;
            }
            value = typed;
            return true;
        }

        private string pathFor(string key)
        {
            return Path.Combine(_folder, MD5.GetMd5String(key) + ".json");
        }

        private async Task write(Entry entry)
        {
            if (entry.Json == null)
                return;
            await _diskLock.WaitAsync();
            try
            {
                File.WriteAllText(pathFor(entry.Key), JsonConvert.SerializeObject(entry));
            }
            finally
            {
                _diskLock.Release();
            }
        }

        private class CacheOperation<T> : ICacheOperation<T> where T : class
        {
            private readonly CacheModule _cache;
            private readonly string _key;
            private readonly Func<CancellationToken, Task<T>> _fetch;

            public CacheOperation(CacheModule cache, string key, Func<CancellationToken, Task<T>> fetch)
            {
                _cache = cache;
                _key = key;
                _fetch = fetch;
            }

            /// <summary>
            /// The cached value while younger than cacheExpiration (TimeSpan.Zero: never expires),
            /// else a fetch.
            /// </summary>
            public async Task<T> CacheOrGet(TimeSpan cacheExpiration = default, TimeSpan fallBackToCacheIfExpired = default)
            {
                // Honours the reset point, so an entry older than CacheExpirationResetPoint is
                // fetched again even when cacheExpiration is zero.
                if (_cache.TryRead<T>(_key, cacheExpiration, true, out var cached))
                    return cached;
                return await TryGet(fallBackToCacheIfExpired);
            }

            /// <summary>
            /// Fetches and stores; when the fetch fails, the cached value no older than
            /// fallBackToCache is returned instead (TimeSpan.Zero: no fallback).
            /// </summary>
            public async Task<T> TryGet(TimeSpan fallBackToCache = default)
            {
                T value;
                try
                {
                    value = await _fetch(CancellationToken.None);
                }
                catch (Exception)
                {
                    // The fallback ignores the reset point, so a stale entry within
                    // fallBackToCache still serves when the fetch throws; otherwise the original
                    // exception is rethrown.
                    if (fallBackToCache != TimeSpan.Zero && _cache.TryRead<T>(_key, fallBackToCache, false, out var cached))
                        return cached;
                    throw;
                }
                // A null fetch result is returned but not stored, so any older entry stays in
                // place.
                if (value != null)
                    await _cache.Set(_key, value);
                return value;
            }

            /// <summary>
            /// The cached value whatever its age, or null; nothing is fetched.
            /// </summary>
            public Task<T> Cache()
            {
                // Ignores both age and reset point; the bool result is not needed because cached
                // is null on a miss.
                _cache.TryRead<T>(_key, TimeSpan.Zero, false, out var cached);
                return Task.FromResult(cached);
            }
        }
    }
}
