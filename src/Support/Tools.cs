using System.Collections.Concurrent;


namespace Allelor.Core.Support
{
    public class Tools
    {
        /// <summary>
        /// Builds a string of length characters, each drawn independently from the enabled
        /// character sets plus custom. If the pool is empty, GetInt32(0, 0) throws. If length is 0,
        /// null is returned, not "".
        /// </summary>
        public static string createRandomString(int length, bool useNum = true, bool useLow = true, bool useUpp = true, bool useSpe = false,string custom="")
        {
            string s = null;
            string str = custom ;
            if (useNum) { str += "0123456789"; }
            if (useLow) {  str += "abcdefghijklmnopqrstuvwxyz"; }
            if (useUpp) { str += "ABCDEFGHIJKLMNOPQRSTUVWXYZ"; }
            if (useSpe) { str += "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~"; }
            for (int i = 0; i < length; i++)
            {
               // RandomNumberGenerator gives a uniform index over the pool, so characters listed
               // twice (custom overlapping a set) are picked more often.
               s += str.Substring(System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, str.Length), 1);
            }
            return s;
        }


    }
}
