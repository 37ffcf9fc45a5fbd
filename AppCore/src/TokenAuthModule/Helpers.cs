namespace AppCore.Helpers
{
    public static class Security
    {
        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 bytes, the form the server compares passwords in.
        /// </summary>
        public static string MD5GenerateHash(string input)
        {
            return System.Security.Cryptography.MD5.GetMd5String(input);
        }
    }
}
