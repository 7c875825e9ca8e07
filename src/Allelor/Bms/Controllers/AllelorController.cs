/*
 * Fetches a remote URL and streams its body back to the caller, as a JPEG image or as a binary
 * download. Both actions pass the URL and the allowedHosts setting to Tools.checkProxyUrl, then
 * issue a synchronous GET with a five-second timeout. They copy the upstream body into the
 * response in 1 KB chunks.
 */
using Allelor.Core.Ioc;
using Allelor.Core.Support;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using System.Net;

namespace Allelor.Bms.Controllers
{
    [Route("/api/allelor/proxy/")]
    public class AllelorController : ControllerBase
    {
        public AllelorController() { }

        /// <summary>
        /// 代理可访问的内网主机（逗号分隔）
        /// </summary>
        [AllelorSettingValue("allelor:proxy:allowedHosts")]
        public string allowedHosts { get; set; }

        [HttpGet("image")]
        public void imageProxy([FromQuery] string path)
        {
            // Set before any body byte is written, because headers go out with the first write.
            Response.ContentType = "image/jpeg";
            //这里可以是任意图片类型
            Tools.checkProxyUrl(path, allowedHosts);
            // If the check throws, no request is created and no host is contacted.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(path);
            req.Timeout = 5000;
            using HttpWebResponse res = (HttpWebResponse)req.GetResponse();
            Stream stream = res.GetResponseStream();
            byte[] buffer = new byte[1024];
            int readLength = stream.Read(buffer, 0, buffer.Length);
            var bodyControl = HttpContext.Features.Get<IHttpBodyControlFeature>();
            // ASP.NET Core rejects synchronous writes to Response.Body by default, so without this
            // the Write below throws InvalidOperationException.
            if (bodyControl != null) bodyControl.AllowSynchronousIO = true;
            Stream responseBody = Response.Body;
            // Read returns 0 at the end of the upstream stream. An empty upstream body therefore
            // sends headers only.
            while (readLength > 0)
            {
                responseBody.Write(buffer, 0, readLength);
                readLength = stream.Read(buffer, 0, buffer.Length);
            }
            //完成下载
            stream.Close();
            stream.Dispose();

            responseBody.Flush();
        }

        [HttpGet("file/download")]
        public void download([FromQuery] string path)
        {
            // Follows the same steps as imageProxy, but with a generic binary content type.
            Response.ContentType = "application/octet-stream";
            Tools.checkProxyUrl(path, allowedHosts);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(path);
            req.Timeout = 5000;
            using HttpWebResponse res = (HttpWebResponse)req.GetResponse();
            Stream stream = res.GetResponseStream();

            byte[] buffer = new byte[1024];
            int readLength = stream.Read(buffer, 0, buffer.Length);
            var bodyControl = HttpContext.Features.Get<IHttpBodyControlFeature>();
            if (bodyControl != null) bodyControl.AllowSynchronousIO = true;
            Stream responseBody = Response.Body;
            while (readLength > 0)
            {
                responseBody.Write(buffer, 0, readLength);
                readLength = stream.Read(buffer, 0, buffer.Length);
            }
            //完成下载
            stream.Close();
            stream.Dispose();

            responseBody.Flush();
        }
    }
}
