/*
 * Keeps whole file contents in memory keyed by path, together with the write time they were read
 * at.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Unosquare.Swan;

namespace EventsApp.Core.Modules.InternalServer
{
    internal class RamCache : ConcurrentDictionary<String, RamCache.RamCacheEntry>
    {
        /// <summary>
        /// Rewinds the source before copying and replaces any entry for the same key; the source
        /// stream stays open and owned by the caller.
        /// </summary>
        internal void Add(Stream buffer, String localPath, DateTime fileDate)
        {
            using (var ms = new MemoryStream())
            {
                buffer.Position = 0;
                buffer.CopyTo(ms);

                this[localPath] = new RamCacheEntry()
                {
                    LastModified = fileDate,
                    Buffer = ms.ToArray()
                };
            }
        }

        /// <summary>
        /// Valid only when the stored time equals fileDate exactly; the hash is recomputed from the
        /// bytes on each call in the same "HEX-ticks" format UpdateFileCache uses, so ETags from
        /// either path match.
        /// </summary>
        internal bool IsValid(String requestFullLocalPath, DateTime fileDate, out String currentHash)
        {
            if (this.ContainsKey(requestFullLocalPath) && this[requestFullLocalPath].LastModified == fileDate)
            {
                currentHash = this[requestFullLocalPath].Buffer.ComputeMD5().ToUpperHex(false) + "-" + fileDate.Ticks;

                return true;
            }

            currentHash = String.Empty;
            return false;
        }

        internal class RamCacheEntry
        {
            public DateTime LastModified { get; set; }

            public byte[] Buffer { get; set; }
        }
    }
}
