// Stand-in for Unosquare.Swan (package Unosquare.Swan, which EmbedIO 2.x uses) and for
// Unosquare.Net's listener error: the debug log line and the hashing helpers the app calls.
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Unosquare.Swan
{
    public static class Terminal
    {
        /// <summary>Writes a debug line to the trace listeners (not to the screen).</summary>
        public static void Debug(string message)
        {
            System.Diagnostics.Trace.WriteLine(message, "Debug");
        }
    }

    public static class SwanExtensions
    {
        /// <summary>MD5 of the stream's bytes from its position to its end.</summary>
        public static byte[] ComputeMD5(this Stream stream)
        {
            using (var md5 = MD5.Create())
                return md5.ComputeHash(stream);
        }

        public static byte[] ComputeMD5(this byte[] data)
        {
            using (var md5 = MD5.Create())
                return md5.ComputeHash(data);
        }

        public static string ToUpperHex(this byte[] bytes, bool addPrefix = false)
        {
            return (addPrefix ? "0x" : "") + string.Concat(bytes.Select(b => b.ToString("X2")));
        }
    }
}

namespace Unosquare.Net
{
    /// <summary>The listener's error when a response can't be written (the client has gone).</summary>
    public class HttpListenerException : System.Net.HttpListenerException
    {
        public HttpListenerException(string message) : base(0, message)
        {
        }
    }
}
