/*
 * Declares an internal MD5 subclass whose constructor only calls base.
 */
namespace System.Security.Cryptography
{
    internal class MD5CryptoServiceProvider: MD5
    {
        public MD5CryptoServiceProvider() : base()
        {

        }
    }
}
