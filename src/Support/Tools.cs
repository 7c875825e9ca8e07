/*
 * Provides two static helpers. The first builds random strings from a configurable character pool
 * using a cryptographic random source. The second rejects proxy target URLs that are not http or
 * https, or that resolve to loopback, private, link-local or unspecified addresses, unless the
 * host is explicitly allowed.
 */
using System.Collections.Concurrent;
using System.Net;


namespace Allelor.Core.Support
{
    public class Tools
    {
        public static string createRandomString(int length, bool useNum = true, bool useLow = true, bool useUpp = true, bool useSpe = false,string custom="")
        {
            // Starts as null, so a length of 0 returns null rather than an empty string.
            string result = null;
            // Custom characters go into the pool first, and repeated characters raise their chance
            // of being picked. With every flag off and custom empty, the pool is empty and
            // GetInt32 throws for any positive length.
            string pool = custom ;
            if (useNum) { pool += "0123456789"; }
            if (useLow) {  pool += "abcdefghijklmnopqrstuvwxyz"; }
            if (useUpp) { pool += "ABCDEFGHIJKLMNOPQRSTUVWXYZ"; }
            if (useSpe) { pool += "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~"; }
            for (int i = 0; i < length; i++)
            {
               // Each character takes a uniformly random index into the pool; the default flags
               // give a pool of 62 characters.
               result += pool.Substring(System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, pool.Length), 1);
            }
            return result;
        }

        // 本机、内网、链路本地与未指定地址
        static readonly IPNetwork[] internalNetworks = Array.ConvertAll(new[] { "0.0.0.0/8", "10.0.0.0/8", "100.64.0.0/10", "127.0.0.0/8", "169.254.0.0/16", "172.16.0.0/12",
            "192.168.0.0/16", "::/128", "::1/128", "fc00::/7", "fe80::/10", "fec0::/10" }, IPNetwork.Parse);

        /// <summary>
        /// Lets a proxy fetch only http and https addresses whose host resolves to no loopback,
        /// private, link-local or unspecified address. Hosts listed in allowedHosts (comma
        /// separated) are fetched wherever they are.
        /// </summary>
        public static void checkProxyUrl(string path, string allowedHosts)
        {
            // A relative or malformed path throws UriFormatException here.
            Uri uri = new Uri(path);
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new Exception("违法代理地址！");
            }
            // Allowed hosts are trimmed and compared to the URI host by exact name, ignoring case;
            // a match skips DNS resolution entirely.
            if (Array.Exists((allowedHosts ?? "").Split(','), h => string.Equals(h.Trim(), uri.Host, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            // Every resolved address is checked, so a host with one internal address among public
            // ones is still rejected.
            foreach (IPAddress address in Dns.GetHostAddresses(uri.DnsSafeHost))
            {
                // Converts an IPv4-mapped IPv6 address to plain IPv4 so that the IPv4 ranges apply
                // to it.
                IPAddress ip = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
                if (Array.Exists(internalNetworks, network => network.Contains(ip)))
                {
                    throw new Exception("违法代理地址！");
                }
            }
        }

    }
}
