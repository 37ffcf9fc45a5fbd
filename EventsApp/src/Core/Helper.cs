using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EventsApp.Core
{
    public static class Helper
    {
        private static readonly Regex MailFormat = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        /// <summary>
        /// Text of a resource embedded in this assembly, or null when there is none by that name.
        /// </summary>
        public static string GetJson(string resourceName)
        {
            using (var stream = typeof(Helper).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return null;
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        public static bool CorrectMailFormat(string mail) => mail != null && MailFormat.IsMatch(mail.Trim());

        /// <summary>
        /// The rule used when the config has no PSW_REGEX: at least 8 characters, with letters and
        /// digits.
        /// </summary>
        public static bool CorrectPasswordFormat(string password) =>
            password != null && password.Length >= 8 && password.Any(char.IsLetter) && password.Any(char.IsDigit);

        /// <summary>
        /// 64-bit FNV-1a hash of a text, to tell whether it changed.
        /// </summary>
        public static ulong CalculateHash(string text)
        {
            ulong hash = 14695981039346656037;
            foreach (var c in text ?? string.Empty)
            {
                hash ^= c;
                hash *= 1099511628211;
            }
            return hash;
        }
    }
}
