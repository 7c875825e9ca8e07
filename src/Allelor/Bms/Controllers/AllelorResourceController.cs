/*
 * Exposes three GET endpoints under /api/ that stream bytes back to the caller. The S3 route
 * streams an object fetched through the injected FileStorageService and copies its content type
 * onto the response. The proxy and download routes pass the query URL and the configured host list
 * to Tools.checkProxyUrl, then stream the remote body through one static HttpClient.
 */
using Amazon.S3.Model;
using Allelor.Core;
using Allelor.Core.Ioc;
using Allelor.Core.Services;
using Allelor.Core.Support;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Allelor.Bms.Controllers
{
    /// <summary>
    /// The leading slash makes the route absolute, so the actions resolve to /api/res/s3/...,
    /// /api/res/proxy and /api/res/download.
    /// </summary>
    [Route("/api/")]
    public class AllelorResourceController : ControllerBase
    {
        /// <summary>
        /// 文件存储服务
        /// </summary>
        [AllelorInject]
        public FileStorageService fileStorage { get; set; }
        /// <summary>
        /// 代理可访问的内网主机（逗号分隔）
        /// </summary>
        [AllelorSettingValue("allelor:proxy:allowedHosts")]
        public string allowedHosts { get; set; }
        /// <summary>
        /// One static client is shared by every request and every controller instance, so calls
        /// reuse its connection pool instead of opening a new client each time.
        /// </summary>
        static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// s3文件代理
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        [HttpGet("res/s3/{**path}")]
        public async Task<Stream> s3Proxy(string path)
        {
            (Stream stream, string contentType) = await fileStorage.getS3Object(path);
            // The content type returned by storage is set before the stream is returned, so it is
            // in place when the framework writes the body.
            Response.ContentType = contentType;
            return stream;
        }
        /// <summary>
        /// 图片文件代理
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        [HttpGet("res/proxy")]
        public async Task<Stream> imageProxy([FromQuery] string path)
        {

            // The URL check runs before any outgoing request; if it throws, no fetch is made.
            Tools.checkProxyUrl(path, allowedHosts);
            return await httpClient.GetStreamAsync(path);
        }
        /// <summary>
        /// 文件下载
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        [HttpGet("res/download")]
        public async Task<Stream> download([FromQuery]string path)
        {
            Tools.checkProxyUrl(path, allowedHosts);
            // Forces a generic binary type so the response is treated as a download, whatever the
            // remote server reported.
            Response.ContentType = "application/octet-stream";

            return await httpClient.GetStreamAsync(path);
        }
    }
}
