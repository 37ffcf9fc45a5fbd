/*
 * Collects static helpers for REST error handling, Unix millisecond timestamps, fixed date format
 * strings and size-specific content keys. ThrowIfNotSuccess turns a failed response into an
 * exception and prefers a message sent by the server. Timestamp measures milliseconds from a UTC
 * epoch field. AppContentExtensions rewrites a key into its resized form before handing it to the
 * content module, so fetching, local-path lookup and fetched checks use the same key for a given
 * size.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AppCore;
using AppCore.Interfaces;

namespace EventsApp
{
    public static class Extensions
    {
        public static void ThrowIfNotSuccess(this RestResponse response)
        {
            if (response.Success)
            {
                return;
            }

            string msg = null;

            try
            {
                // Parse failures are swallowed by the empty catch, so a malformed body falls
                // through to the response's own exception.
                var token = response.AsJToken()?["errors"];

                if(token != null)
                    msg = token.FirstOrDefault()?.ToString();

                if (msg == null)
                    msg = response.AsJToken()?["message"]?.ToString();
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(msg))
            {
                throw new Exception(msg);
            }

            // With no message and no exception, the method returns without throwing even though
            // the call failed.
            if (response.Exception != null)
            {
                throw response.Exception;
            }
        }
    }


    public static partial class Timestamp
    {
        public static DateTime Epoch { get { return Jan1st1970; } }

        public static long Current()
        {
            // Example: one second after the epoch in UTC gives 1000.
            long unixTime = (long)(DateTime.UtcNow - Jan1st1970).TotalMilliseconds;
            return unixTime;
        }

        // EPOCHE
        private static readonly DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long FromDateTime(DateTime dt)
        {
            // ToUniversalTime treats a DateTime of Unspecified kind as local time before
            // subtracting.
            long date = (long)(dt.ToUniversalTime() - Jan1st1970).TotalMilliseconds;
            return date;
        }

        public static DateTime ToLocalDateTime(long ts)
        {
            return ToDateTime(ts).ToLocalTime();

        }
    }

    public static class TimeToString
    {
        public static string FromDateTime(DateTime dt) => dt.ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        public static DateTime ToDateTime(string dts, string cultureInfo = null) => DateTime.ParseExact(dts, "yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        public static string GetDateTimeFormatFromLanguage(string lang) => GetDateFormatFromLanguage(lang) + " " + GetTimeFormatFromLanguage(lang);

        public static string GetDateFormatFromLanguage(string lang)
        {
            // Any language other than it or en, including null, gets the day-first format.
            switch (lang)
            {
                case "it":
                    return "dd/MM/yyyy";

                case "en":
                    return "M/dd/yyyy";
            }
            return "dd/MM/yyyy";
        }

        public static string GetTimeFormatFromLanguage(string lang)
        {
            switch (lang)
            {
                case "it":
                    return "HH:mm";

                case "en":
                    return "h:mm tt";
            }
            return "HH:mm";
        }
    }

    public static class AppContentExtensions
    {
        /// <summary>
        /// Example: key /a/b.jpg with size 200 becomes /imgsize/200/a/b.jpg; every leading slash is
        /// trimmed.
        /// </summary>
        public static string GetKeyImageResized(this string filekey, int size) => $"/imgsize/{size}/{filekey.TrimStart('/')}";

        public static async Task<ContentResponse> FetchForSize(this IAppContentModule module, string[] keys, int size, IProgress<float> progress = null)
        {
            // A size of zero or less keeps the original keys.
            if (size > 0)
            {
                keys = keys.Select(k => GetKeyImageResized(k, size)).ToArray(); 
            }

            var resp = await module.Fetch(keys, progress);

            return resp;
        }

        public static string GetLocalPathForSize(this IAppContentModule module, string key, int size)
        {
            if (size > 0)
            {
                key = GetKeyImageResized(key, size);
            }

            return module.GetLocalPath(key);
        }

        public static bool IsFetchedForSize(this IAppContentModule module, string key, int size)
        {
            if (size > 0)
            {
                key = GetKeyImageResized(key, size);
            }

            return module.IsFetched(key);
        }
    }
}
