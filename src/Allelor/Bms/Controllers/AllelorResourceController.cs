using Amazon.S3.Model;
using Allelor.Core;
using Allelor.Core.Ioc;
using Allelor.Core.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Allelor.Bms.Controllers
{
    [Route("/api/")]
    public class AllelorResourceController : ControllerBase
    {
        /// <summary>
        /// 文件存储服务
        /// </summary>
        [AllelorInject]
        public FileStorageService fileStorage { get; set; }
        /// <summary>
        /// s3文件代理
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        [HttpGet("res/s3/{**path}")]
        public async Task<Stream> s3Proxy(string path)
        {
            (Stream stream, string contentType) = await fileStorage.getS3Object(path);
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

            var httpClient = new HttpClient();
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
            var httpClient = new HttpClient();
            Response.ContentType = "application/octet-stream";

            return await httpClient.GetStreamAsync(path);
        }
    }
}
