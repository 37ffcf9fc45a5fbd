/*
 * Defines a keyed cache module. Get wraps a cancellable fetch function in an ICacheOperation,
 * whose methods return either the cached value or a freshly fetched one, governed by expiration
 * and fallback windows. Entries can also be set directly, invalidated, and tagged with
 * last-modified times.
 */
using AppCore.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Caching
{
    public interface ICacheModule : IAppModule
    {
        ICacheOperation<T> Get<T>(string cacheKey, Func<CancellationToken, Task<T>> fetchFunction) where T : class;
        Task Set<T>(string cacheKey, T value) where T : class;
        System.DateTime CacheExpirationResetPoint { get; set; }
        Task InvalidateCacheFor(string cacheKey);
        void SetLastModified(string cacheKey, DateTime lastModified);
        DateTime GetLastModified(string cacheKey);
    }

    public interface ICacheOperation<T> where T : class
    {
        Task<T> CacheOrGet(TimeSpan cacheExpiration = default, TimeSpan fallBackToCacheIfExpired = default);
        Task<T> TryGet(TimeSpan fallBackToCache = default);
        Task<T> Cache();
    }
}
