// Stand-in for FFImageLoading's ImageService and its caches (package Xamarin.FFImageLoading):
// images are read (files) or downloaded (http/https) into a memory cache, downloads are also kept
// in a disk cache folder, and both can be invalidated as the app asks.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using FFImageLoading.Cache;

namespace FFImageLoading
{
    public class ImageService
    {
        static readonly HttpClient http = new HttpClient();

        readonly ConcurrentDictionary<string, byte[]> memory = new ConcurrentDictionary<string, byte[]>();
        readonly string diskFolder = Path.Combine(Path.GetTempPath(), "ffimageloading-cache");

        public static ImageService Instance { get; } = new ImageService();

        /// <summary>Bytes of the image at key (a file path or an http(s) URL), from memory, disk or
        /// source; kept in memory under cacheKey (the key plus its transformations).</summary>
        internal async Task<byte[]> LoadAsync(string key, string cacheKey)
        {
            if (memory.TryGetValue(cacheKey, out var cached))
                return cached;

            byte[] data;
            if (key.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || key.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var diskPath = Path.Combine(diskFolder, Hash(key));
                if (File.Exists(diskPath))
                {
                    data = File.ReadAllBytes(diskPath);
                }
                else
                {
                    data = await http.GetByteArrayAsync(key);
                    Directory.CreateDirectory(diskFolder);
                    File.WriteAllBytes(diskPath, data);
                }
            }
            else
            {
                data = File.ReadAllBytes(key);
            }

            memory[cacheKey] = data;
            return data;
        }

        public Task InvalidateCacheAsync(CacheType cacheType)
        {
            memory.Clear();
            if (cacheType == CacheType.All && Directory.Exists(diskFolder))
                Directory.Delete(diskFolder, true);
            return Task.CompletedTask;
        }

        /// <summary>Drops the entry of key; with removeSimilar also every entry whose key starts with it.</summary>
        internal Task InvalidateCacheEntryAsync(string key, CacheType cacheType, bool removeSimilar)
        {
            foreach (var k in memory.Keys.Where(k => k == key || (removeSimilar && k.StartsWith(key, StringComparison.Ordinal))).ToList())
            {
                memory.TryRemove(k, out _);
                var diskPath = Path.Combine(diskFolder, Hash(k.Split(';')[0]));
                if (cacheType == CacheType.All && File.Exists(diskPath))
                    File.Delete(diskPath);
            }
            return Task.CompletedTask;
        }

        static string Hash(string key)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(key)).Select(b => b.ToString("x2")));
        }
    }
}

namespace FFImageLoading.Cache
{
    public enum CacheType
    {
        All,
        Memory
    }
}

// Namespaces the app imports without using a type from them.
namespace FFImageLoading.Config
{
    internal static class NamespaceMarker { }
}

namespace FFImageLoading.Svg.Forms
{
    internal static class NamespaceMarker { }
}
