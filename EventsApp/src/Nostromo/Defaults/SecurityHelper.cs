using System.Linq;
using System.Text;

namespace Nostromo.Defaults.Services
{
    public static class SecurityHelper
    {
        /// <summary>
        /// SHA-256 of the UTF-8 bytes of the text, as lowercase hex.
        /// </summary>
        public static string SHA256(string text)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }
}
