/*
 * Adds a string extension that returns the MD5 hash of the string's UTF-8 bytes as 32 uppercase
 * hexadecimal characters without separators.
 */
using System.Security.Cryptography;
using System.Text;

namespace Allelor.Core.Support.Security
{
    public static class SecurityExd
    {
        public static string toMd5(this string value)
        {

            using (MD5 md5 = MD5.Create())
            {
                byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(value));
                return BitConverter.ToString(hashBytes).Replace("-", "");
            }
        }
    }
}
