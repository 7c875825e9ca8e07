/*
 * Wraps the rest of the request pipeline and catches any exception it throws. It logs one text
 * block with the method, host, client IP, path, and either the query string (GET) or the JSON or
 * form body (other methods), followed by the exception message and stack trace. Outside
 * Development it writes a failure ApiResult as JSON. In Development it rethrows so an outer
 * handler sees the error.
 */
using Allelor.Core.Support;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Hosting;
using System.Web;

namespace Allelor.Core
{
    /// <summary>
    /// 全局异常处理组件
    /// </summary>
    public class AllelorExceptionMiddleware
    {
        private readonly RequestDelegate nextHandle;//管道委托

        /// <summary>
        /// 环境
        /// </summary>
        private readonly IWebHostEnvironment environment;
        /// <summary>
        /// 日志
        /// </summary>
        private readonly ILogger<AllelorExceptionMiddleware> logger;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="nextHandle"></param>
        /// <param name="environment"></param>
        /// <param name="log"></param>
        public AllelorExceptionMiddleware(RequestDelegate nextHandle,IWebHostEnvironment environment, ILogger<AllelorExceptionMiddleware> log)
        {
            this.nextHandle =  nextHandle;
            this.environment = environment;
           this.logger = log;
        }
        /// <summary>
        /// 异常中间件实现
        /// </summary>
        /// <param name="context">http请求上下文</param>
        /// <returns></returns>
        public async Task Invoke(HttpContext context)
        {
            try
            {
                // Buffering is turned on before the request runs only for JSON bodies, so the
                // catch block can rewind the body and read it again after the action has already
                // consumed it.
                if (context.Request.HasJsonContentType())
                    context.Request.EnableBuffering();
                await nextHandle(context);
            }
            catch (Exception ex)
            {
                string requestMethod = context.Request.Method;
                IPAddress clientIP = context.Connection.RemoteIpAddress;

                string msg = "【 Method 】" + requestMethod;
                msg += "\r\n【 ServerIP 】" + context.Request.Host.ToString();
                msg += "\r\n【 ClientIP 】" + clientIP?.ToString();
                msg += "\r\n【 RequestPath 】" + context.Request.Path;

                // The comparison is on the lower-cased method, so "GET" and "get" both take the
                // query-string branch.
                if (requestMethod.ToLower() == "get")
                {

                    if (!string.IsNullOrEmpty(context.Request.QueryString.ToString()))
                        msg += "\r\n【 QueryString 】: " + context.Request.QueryString.ToString();
                }
                else
                {
                    if (context.Request.HasJsonContentType())
                    {
                        // Rewinding works only because buffering was enabled for the same JSON
                        // condition above.
                        context.Request.Body.Position = 0;
                        StreamReader reader = new StreamReader(context.Request.Body);
                        var bodyData = await reader.ReadToEndAsync();
                        
                        if (!string.IsNullOrEmpty(bodyData))
                        {
                            msg += "\r\n【 FromBody 】: " + bodyData;
                        }
                    }
                    else if (context.Request.HasFormContentType)
                    {
                        // 处理表单数据
                        string formData = "";
                        // Form fields are joined as key:value pairs separated by commas; for
                        // example fields a=1 and b=2 give "{a:1,b:2}".
                        foreach (var formField in context.Request.Form)
                        {
                            if (!string.IsNullOrEmpty(formData))
                            {
                                formData += ",";
                            }
                            formData += $"{formField.Key}:{formField.Value}";
                        }
                        if (!string.IsNullOrEmpty(formData))
                        {
                            msg += "\r\n【 From 】: {" + formData + "}";
                        }
                    }   
                }

                msg += "\r\n【 Message 】" + ex.Message;
                msg += "\r\n【 StackTrace 】" + ex.StackTrace;
               
                logger?.LogError(msg);

                // In production the client gets a fixed failure body with state "1", and the
                // details stay only in the log.
                if (!environment.IsDevelopment()) {

                    await context.Response.WriteAsJsonAsync(ApiResult.toFail("1", "请求错误"));
                }
                else
                {
                    // The original exception is kept as the inner exception, so its stack trace
                    // survives the rethrow.
                    throw new Exception(ex.Message, ex);
                }
               
            }
        }
    }
}
