/*
 * Works out a client IP address from proxy headers or the connection, falling back to "localhost".
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;

namespace Allelor.Core.Support
{
    public static class RequestExtendstions
    {
        /// <summary>
        ///获取真实IP地址
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static string getRealRemoteIpAddress(this HttpRequest request)
        {

            var headers = request.Headers;
            var remoteIp = "";
            // Checked in order X-Real-IP, then X-Forwarded-For, then the socket address; each step
            // runs only if the ones before it gave nothing.
            if (string.IsNullOrEmpty(remoteIp) && headers.ContainsKey("X-Real-IP"))
                remoteIp = headers["X-Real-IP"].FirstOrDefault();
            if (string.IsNullOrEmpty(remoteIp) && headers.ContainsKey("X-Forwarded-For"))
                remoteIp = headers["X-Forwarded-For"].FirstOrDefault();
            if (string.IsNullOrEmpty(remoteIp) && request.HttpContext.Connection.RemoteIpAddress != null)
                remoteIp = request.HttpContext.Connection.RemoteIpAddress.ToString();
            // Removes the first 7 characters, so an IPv4-mapped IPv6 address that begins with
            // "::ffff:" becomes the plain dotted IPv4 form.
            if (!string.IsNullOrEmpty(remoteIp) && remoteIp.Contains("::ffff:"))
                remoteIp = remoteIp.Substring(7);

            return string.IsNullOrEmpty(remoteIp) ? "localhost" : remoteIp;


        }
    }
}
