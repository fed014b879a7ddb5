/*
 * Both digests hash the same UTF-8 bytes and share ToHex, so an MD5 result is 32 characters long
 * and a SHA-512 result 128.
 */
using System.Security.Cryptography;
using System.Text;

namespace DRAROLIO.Core.Security.Encryption
{
    /// <summary>
    /// Digests written as lowercase hex of the UTF-8 text.
    /// </summary>
    public static class CryptographyHelper
    {
        public static string GetMd5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                // A null input throws ArgumentNullException from GetBytes.
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(input)));
            }
        }

        public static string SHA512(string input)
        {
            using (var sha = System.Security.Cryptography.SHA512.Create())
            {
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(input)));
            }
        }

        private static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                // "x2" pads each byte to two lowercase digits, for example 10 becomes "0a", which
                // keeps the output exactly twice the byte count.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
