/*
 * Serves locally stored downloaded web content over the embedded HTTP server, with ETag and
 * Last-Modified revalidation. Every GET goes to HandleGet, which maps the request path to a local
 * file only when the content module reports it fetched; HandleFile then answers from an in-memory
 * copy or from disk. UpdateFileCache computes the ETag for disk reads and copies small files into
 * the RAM cache, so a later request for an unchanged file takes the memory path. Range requests
 * bypass the ETag and 304 logic and go straight to the ranged write.
 */
using AppCore.Interfaces;
using Newtonsoft.Json;
using Nostromo.Web;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Unosquare.Labs.EmbedIO;
using Unosquare.Labs.EmbedIO.Log;
using Unosquare.Labs.EmbedIO.Modules;
using System.IO;
using Unosquare.Labs.EmbedIO.Constants;
using Unosquare.Swan;
using System.Globalization;
using System.Threading;

namespace EventsApp.Core.Modules.InternalServer
{
    public class AppCoreContentsModule : FileModuleBase
    {
        /// <summary>
        /// Per local path, the file write time in ticks and the ETag computed for it, so an
        /// unchanged file is not rehashed on each disk read.
        /// </summary>
        private readonly ConcurrentDictionary<String, Tuple<Int64, String>> _fileHashCache;
        private readonly IAppContentModule appContentModule;

        public AppCoreContentsModule(IAppContentModule appContentModule)
        {
            this._fileHashCache = new ConcurrentDictionary<String, Tuple<Int64, String>>();
            this.RamCache = new RamCache();

            this.AddHandler("/bundle.js", HttpVerbs.Get, GetBundle);
            this.AddHandler("/cssbundle.js", HttpVerbs.Get, GetCssBundle);
            // Any other path is a downloaded content (the web apps' files), as the web app pages load them.
            this.AddHandler(ModuleMap.AnyPath, HttpVerbs.Get, GetCssBundle);
            this.appContentModule = appContentModule;
        }

        /// <summary>
        /// Files up to this many bytes (100 KiB) are copied into the RAM cache; larger ones are
        /// always read from disk.
        /// </summary>
        public int MaxRamCacheFileSize { get; set; } = 102400;

        public bool UseRamCache { get; set; } = true;

        public override string Name => "AppCoreContentsModule";

        private RamCache RamCache { get; }

        public void ClearRamCache() => this.RamCache.Clear();

        private Task<Boolean> GetBundle(IHttpContext context, CancellationToken ct)
        {
            // sendBuffer true makes this handler write the file body.
            return HandleGet(context, ct, true);
        }

        private Task<Boolean> GetCssBundle(IHttpContext context, CancellationToken ct)
        {
            return HandleGet(context, ct, true);
        }

        private Task<Boolean> HandleGet(IHttpContext context, CancellationToken ct, Boolean sendBuffer = true)
        {
            // Leading slashes collapse to one, so "app/x.js" and "//app/x.js" both become
            // "/app/x.js" before the lookup; unfetched paths get a 404 with no content type and
            // false is returned.
            string requestPath = "/" + context.RequestPathCaseSensitive().TrimStart('/');
            if (appContentModule.IsFetched(requestPath))
            {
                return HandleFile(context, appContentModule.GetLocalPath(requestPath), sendBuffer, ct);
            }
            context.Response.ContentType = "";
            context.Response.StatusCode = 404;
            return Task.FromResult<Boolean>(false);
        }

        /// <summary>
        /// A cached entry counts only if its stored time equals the file's current write time, so
        /// any write to the file falls back to disk, which refreshes the cache.
        /// </summary>
        private async Task<Boolean> HandleFile(IHttpContext context, String localPath, Boolean sendBuffer, CancellationToken ct)
        {
            Stream buffer = null;
            try
            {
                var sendHeaders = false;

                var requestRange = context.RequestHeader(@"Range");

                // Only byte ranges are honoured; a Range header in any other unit is treated as a
                // full request.
                var acceptPartial = requestRange?.StartsWith(@"bytes=") ?? false;

                var fileDate = File.GetLastWriteTime(localPath);

                if (UseRamCache && this.RamCache.IsValid(localPath, fileDate, out string currentHash))
                {
                    Terminal.Debug("RAM Cache: " + localPath);

                    // A matching ETag means the client already has this version, so no stream is
                    // opened and the 304 path below is taken.
                    if (context.RequestHeader("If-None-Match") != currentHash)
                    {
                        buffer = new MemoryStream(this.RamCache[localPath].Buffer);
                        context.Response.AddHeader("ETag", currentHash);
                    }
                    else
                    {
                        sendHeaders = true;
                    }
                }
                else
                {
                    Terminal.Debug("File System: " + localPath);

                    if (sendBuffer)
                    {
                        // FileShare.ReadWrite lets the file stay writable by others while it is
                        // being served.
                        buffer = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                        // Ranged requests skip hashing and caching, so they never get a 304 or an
                        // ETag.
                        if (!acceptPartial)
                        {
                            sendHeaders = UpdateFileCache(context.Response, buffer, fileDate, context.RequestHeader(@"If-None-Match"), localPath);
                        }
                    }
                }

                var utcFileDateString = fileDate.ToUniversalTime().ToString(BrowserTimeFormat, StandardCultureInfo);

                // 304 is sent when the ETag matched or If-Modified-Since equals the exact
                // formatted write time; this is a text comparison, so any other date format counts
                // as a miss.
                if (!acceptPartial && (sendHeaders || context.RequestHeader(@"If-Modified-Since").Equals(utcFileDateString)))
                {
                    SetStatusCode304(context.Response);
                    return true;
                }

                SetHeaders(context.Response, localPath, utcFileDateString);

                long fileSize = new FileInfo(localPath).Length;

                // Just respond with HEAD
                if (!sendBuffer)
                {
                    context.Response.ContentLength64 = buffer?.Length ?? fileSize;
                    return true;
                }

                // Buffer is null here when a ranged request hit the RAM cache with a matching
                // ETag; false is returned without writing a body.
                if (buffer == null) return false;

                // Writes the whole stream, or only the requested byte range when acceptPartial; a
                // listener exception thrown here is swallowed below, the buffer is still disposed
                // and true is returned.
                await this.WriteFileAsync(acceptPartial, requestRange, fileSize, context, buffer, ct);
            }
            catch (Unosquare.Net.HttpListenerException)
            {
            }
            finally
            {
                buffer?.Dispose();
            }

            return true;
        }

        /// <summary>
        /// A fixed en-US culture makes the Last-Modified and If-Modified-Since strings use English
        /// day and month names whatever the device culture.
        /// </summary>
        internal static CultureInfo StandardCultureInfo { get; } = CultureInfo.CreateSpecificCulture("en-US");

        internal const string BrowserTimeFormat = "ddd, dd MMM yyyy HH:mm:ss 'GMT'";

        /// <summary>
        /// Sets the headers.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="localPath">The local path.</param>
        /// <param name="utcFileDateString">The UTC file date string.</param>
        private void SetHeaders(IHttpResponse response, String localPath, String utcFileDateString)
        {
            var extension = Path.GetExtension(localPath);

            // Unknown or missing extensions leave the response content type unset.
            if (!String.IsNullOrWhiteSpace(extension) && this.MimeTypes.Value.ContainsKey(extension))
                response.ContentType = this.MimeTypes.Value[extension];

            SetDefaultCacheHeaders(response);

            // The no-cache headers below make the browser revalidate every time, so freshness
            // relies on the ETag and Last-Modified checks in HandleFile.
            response.AddHeader(@"Last-Modified", utcFileDateString);
            response.AddHeader(@"Accept-Ranges", @"bytes");
            response.AddHeader(@"Cache-Control", @"no-cache, no-store, must-revalidate"); // HTTP 1.1.
            response.AddHeader(@"Pragma", @"no-cache"); // HTTP 1.0.
            response.AddHeader(@"Expires", @"0"); // Proxies.
        }

        /// <summary>
        /// Caches the file.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="fileDate">The file date.</param>
        /// <param name="requestHash">The request hash.</param>
        /// <param name="localPath">The local path.</param>
        /// <returns>Send the headers.</returns>
        private bool UpdateFileCache(IHttpResponse response, Stream buffer, DateTime fileDate, String requestHash, String localPath)
        {
            string h;
            // The stored hash is reused only when the write time matches exactly; otherwise the
            // stream is hashed, e.g. content hashing to AB12… at ticks T yields the ETag
            // "AB12…-T", the same format RamCache.IsValid produces.
            if (this._fileHashCache.TryGetValue(localPath, out Tuple<long, string> tuple) && fileDate.Ticks == tuple.Item1)
            {
                h = tuple.Item2;
            }
            else
            {
                h = $"{buffer.ComputeMD5().ToUpperHex(false)}-{fileDate.Ticks}";
            }

            this._fileHashCache.TryAdd(localPath, new Tuple<Int64, String>(fileDate.Ticks, h));

            // A matching If-None-Match returns true, telling HandleFile to send 304; the file is
            // then neither cached in RAM nor given an ETag header.
            if (!String.IsNullOrWhiteSpace(requestHash) && requestHash == h)
                return true;

            // RamCache.Add rewinds and copies the stream, so the caller's stream still holds the
            // full content for writing.
            if (UseRamCache && buffer.Length <= MaxRamCacheFileSize)
            {
                this.RamCache.Add(buffer, localPath, fileDate);
            }

            response.AddHeader(@"ETag", h);

            return false;
        }

        /// <summary>
        /// Sets the response to status code Not Modified.
        /// </summary>
        /// <param name="response">The response.</param>
        private void SetStatusCode304(IHttpResponse response)
        {
            // Keeps the same cache headers as a full response; the cleared content type leaves the
            // 304 with no body description.
            SetDefaultCacheHeaders(response);

            response.ContentType = String.Empty;
            response.StatusCode = 304;
        }
    }
}
