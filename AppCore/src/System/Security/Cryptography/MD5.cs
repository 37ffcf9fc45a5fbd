using System.Text;

namespace System.Security.Cryptography
{
    /// <summary>
    /// The local MD5 that AppContentModule names and MD5CryptoServiceProvider derives from: it gives
    /// the lowercase hex MD5 of a string's UTF-8 bytes.
    /// </summary>
    public class MD5
    {
        public static string GetMd5String(string source)
        {
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.MD5))
            {
                hash.AppendData(Encoding.UTF8.GetBytes(source));
                var sb = new StringBuilder(32);
                foreach (var b in hash.GetHashAndReset())
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
