/*
 * String helpers for byte encoding, Base64 encoding and decoding, regex replacement, and
 * converting delimited names to camel case.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Allelor.Core.Support
{
    public static class StringExtensions
    {

        public static byte[] getBytes(this string data)
        {
            return System.Text.Encoding.Default.GetBytes(data);
        }
        public static byte[] getBytes(this string data, Encoding encoding)
        {
            return encoding.GetBytes(data);
        }
        public static string encodeBase64(this string value)
        {
            return encodeBase64(value, Encoding.UTF8);
        }
        public static string encodeBase64(this string value, Encoding encoding)
        {
            // A null encoding falls back to UTF-8, so both Base64 overloads behave the same when
            // none is given.
            encoding = encoding ?? Encoding.UTF8;
            var bytes = encoding.GetBytes(value);
            return Convert.ToBase64String(bytes);
        }

        public static string decodeBase64(this string encodedValue)
        {
            return decodeBase64(encodedValue, System.Text.Encoding.UTF8);
        }

        public static string decodeBase64(this string encodedValue, System.Text.Encoding encoding)
        {
            encoding = encoding ?? Encoding.UTF8;
            // Throws a FormatException if the input is not valid Base64.
            var bytes = Convert.FromBase64String(encodedValue);
            return encoding.GetString(bytes);
        }

        public static string replaceAll(this string str, string oldstr, string newstr)
        {
            // oldstr is a regular expression, not literal text, so characters such as "." or "+"
            // act as pattern syntax.
            return Regex.Replace(str, oldstr, newstr);
        }

        public static string toCamel(this string str, char delimiter = '_', bool firstCharToUpper = false)
        {
            // \w also matches the delimiter "_", so one match can cover several segments; for
            // example "a_b_c" matches "_b_c".
            for (Match match = Regex.Match(str, $"{delimiter}(\\w*)*"); match.Success; match = match.NextMatch())
            {
                var val = match.Value;
                while (val.IndexOf(delimiter) >= 0)
                {
                    // Takes the delimiter plus the next character, or the delimiter alone at the
                    // end. Tracing "a_b_c": "_b" becomes "B", giving "aB_c", then "_c" becomes
                    // "C", giving "aBC". A trailing "a_" becomes "a".
                    var trim = val.Substring(val.IndexOf(delimiter), Math.Min(2, val.Length - val.IndexOf(delimiter)));
                    val = val.Replace(trim, trim.Trim(delimiter).ToUpper());
                    // Replaces every copy of the pair in the whole string, not just the one in
                    // this match.
                    str = str.Replace(trim, trim.Trim(delimiter).ToUpper());
                }
            }
            // Upper-cases the first character only when asked, so "user_name" gives "userName", or
            // "UserName" with firstCharToUpper set.
            return firstCharToUpper && str.Length > 0 ? str[0].ToString().ToUpper() + str.Substring(1) : str;

        }







    }
}
