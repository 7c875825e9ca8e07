using System.Collections.Concurrent;
using System.Net;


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

        /// <summary>
        /// Lets a proxy fetch only http and https addresses whose host resolves to no loopback,
        /// private, link-local or unspecified address. Hosts listed in allowedHosts (comma
        /// separated) are fetched wherever they are.
        /// </summary>
        public static void checkProxyUrl(string path, string allowedHosts)
        {
            Uri uri = new Uri(path);
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new Exception("违法代理地址！");
            }
            if (Array.Exists((allowedHosts ?? "").Split(','), h => string.Equals(h.Trim(), uri.Host, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            foreach (IPAddress address in Dns.GetHostAddresses(uri.DnsSafeHost))
            {
                IPAddress ip = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
                byte[] b = ip.GetAddressBytes();
                if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.IPv6Any) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal
                    || (b.Length == 4 && (b[0] == 0 || b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254) || (b[0] == 100 && b[1] >= 64 && b[1] < 128))))
                {
                    throw new Exception("违法代理地址！");
                }
            }
        }

    }
}
