// Stand-in for EmbedIO 2.x's modules (package EmbedIO, namespace Unosquare.Labs.EmbedIO.Modules):
// the CORS module, and the base of the file modules, which writes a file (or the byte range the
// request asks for) to the response.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Unosquare.Labs.EmbedIO.Constants;

namespace Unosquare.Labs.EmbedIO.Modules
{
    /// <summary>Adds the CORS headers to every answer, and answers preflight (OPTIONS) requests.</summary>
    public class CorsModule : WebModuleBase
    {
        public CorsModule(string origins, string headers, string methods)
        {
            AddHandler(null, HttpVerbs.Any, (context, ct) =>
            {
                // This stub sends the origins argument unchanged for every request. EmbedIO
                // instead splits a comma-separated origins list and, unless it is "*", matches it
                // against the request's Origin header before adding the header.
                context.Response.AddHeader("Access-Control-Allow-Origin", origins);
                if (!string.Equals(context.Request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
                    return Task.FromResult(false);
                context.Response.AddHeader("Access-Control-Allow-Headers", headers);
                context.Response.AddHeader("Access-Control-Allow-Methods", methods);
                context.Response.StatusCode = 200;
                return Task.FromResult(true);
            });
        }

        public override string Name => "CORS Module";
    }

    public abstract class FileModuleBase : WebModuleBase
    {
        public Lazy<Dictionary<string, string>> MimeTypes { get; } = new Lazy<Dictionary<string, string>>(() =>
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { ".html", "text/html" }, { ".htm", "text/html" }, { ".css", "text/css" }, { ".js", "application/javascript" },
                { ".json", "application/json" }, { ".txt", "text/plain" }, { ".xml", "text/xml" }, { ".svg", "image/svg+xml" },
                { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" },
                { ".ico", "image/x-icon" }, { ".pdf", "application/pdf" }, { ".mp4", "video/mp4" }, { ".ttf", "font/ttf" },
                { ".otf", "font/otf" }, { ".woff", "font/woff" }, { ".woff2", "font/woff2" }
            });

        /// <summary>Lets clients keep the answer but ask again before using it.</summary>
        protected void SetDefaultCacheHeaders(IHttpResponse response)
        {
            response.AddHeader("Cache-Control", "private, max-age=0");
        }

        /// <summary>
        /// Writes buffer to the response: all of it, or with usingPartial the range of requestedRange
        /// ("bytes=first-last", "bytes=first-" or "bytes=-suffixLength") of a file of fileSize bytes,
        /// as 206, or 416 when the range lies outside it.
        /// </summary>
        protected async Task WriteFileAsync(bool usingPartial, string requestedRange, long fileSize, IHttpContext context, Stream buffer, CancellationToken ct)
        {
            long first = 0;
            long length = buffer.Length;
            if (usingPartial)
            {
                var size = Math.Min(fileSize, buffer.Length);
                var parts = requestedRange.Substring("bytes=".Length).Split(',')[0].Split('-');
                var hasFirst = long.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out first);
                var hasLast = long.TryParse(parts.Length > 1 ? parts[1].Trim() : "", NumberStyles.None, CultureInfo.InvariantCulture, out var last);
                if (!hasFirst && hasLast)
                {
                    first = Math.Max(0, size - last);
                    last = size - 1;
                }
                else if (!hasLast)
                {
                    last = size - 1;
                }
                if ((!hasFirst && !hasLast) || first >= size || last < first)
                {
                    context.Response.StatusCode = 416;
                    context.Response.AddHeader("Content-Range", $"bytes */{size}");
                    return;
                }
                last = Math.Min(last, size - 1);
                length = last - first + 1;
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", $"bytes {first}-{last}/{size}");
            }

            try
            {
                buffer.Position = first;
                context.Response.ContentLength64 = length;
                var chunk = new byte[81920];
                while (length > 0)
                {
                    var read = await buffer.ReadAsync(chunk, 0, (int)Math.Min(chunk.Length, length), ct);
                    if (read == 0)
                        break;
                    await context.Response.OutputStream.WriteAsync(chunk, 0, read, ct);
                    length -= read;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is System.Net.HttpListenerException)
            {
                throw new Unosquare.Net.HttpListenerException(ex.Message);
            }
        }
    }
}
