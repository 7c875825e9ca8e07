/*
 * Authorization filter that collects a request's parameters into one flat string dictionary and
 * checks its signature with SignService.fullVerify. It reads the query string, and for non-GET
 * requests also the JSON or form body. When the parameters carry no "sign", the value of the
 * "bwasign" header is used instead. A failed check logs the reason and ends the request with a
 * JSON failure result. The check is skipped when no SignService is registered or when the endpoint
 * allows anonymous access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Allelor.Core.Services;
using Allelor.Core.Support;
using Microsoft.Extensions.Logging;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


namespace Allelor.Core.Filters
{
	public class BmsRequestSign : Attribute, IAuthorizationFilter
	{
		public void OnAuthorization(AuthorizationFilterContext context)
		{
			
			IServiceProvider serviceProvider = context.HttpContext.RequestServices;

			SignService signService = serviceProvider.GetService(typeof(SignService)) as SignService;

			ILogger<BmsRequestSign> logger = serviceProvider.GetService(typeof(ILogger<BmsRequestSign>)) as ILogger<BmsRequestSign>;
			

			// Requests pass unchecked when SignService cannot be resolved or when any endpoint
			// metadata is AllowAnonymousAttribute.
			if (signService != null && !context.ActionDescriptor.EndpointMetadata.Any(item => item is AllowAnonymousAttribute))
			{
				Dictionary<string, string> dictionary = new Dictionary<string, string>();
				string requestMethod = context.HttpContext.Request.Method;


				foreach (var item in context.HttpContext.Request.Query)
				{
					// Query keys are unique, so Add cannot throw here; a key repeated in the URL
					// arrives as one StringValues, which the string cast joins with commas.
					dictionary.Add(item.Key, (string)item.Value);
				}

				if (requestMethod.ToLower() != "get")
				{
					if (context.HttpContext.Request.HasJsonContentType())
					{
						// Buffering lets the body be read here and read again by model binding,
						// which is why Position is reset to 0 after reading.
						context.HttpContext.Request.EnableBuffering();
						StreamReader reader = new StreamReader(context.HttpContext.Request.Body);
						string content = reader.ReadToEndAsync().GetAwaiter().GetResult();
						context.HttpContext.Request.Body.Position = 0;
						Dictionary<string, object> bodyDic = JsonConvert.DeserializeObject<Dictionary<string, object>>(content, new JsonSerializerSettings()
						{
							DateParseHandling=DateParseHandling.None
						}) ?? new Dictionary<string, object>();
						foreach (KeyValuePair<string, object> field in bodyDic)
						{
							// Nested arrays and objects are re-serialized to JSON text so they can
							// be signed as strings; body fields overwrite query parameters with
							// the same key.
							if (field.Value!=null &&( field.Value.GetType().Equals(typeof(JArray)) 
								|| field.Value.GetType().Equals(typeof(JObject)))) {
								dictionary[field.Key] = JsonConvert.SerializeObject(field.Value);
							}
							else
							{
								// A JSON null stays null, and SignService.create leaves null and
								// empty values out of the signature.
								dictionary[field.Key] = field.Value?.ToString();
							}
						}
					}
					else if (context.HttpContext.Request.HasFormContentType)
					{
						foreach (var item in context.HttpContext.Request.Form)
						{
							dictionary[item.Key] = (string)item.Value;
						}
					}
				}

				if (!dictionary.ContainsKey("sign"))
				{
					string sign = (string)context.HttpContext.Request.Headers["bwasign"];
					string bwasignKey = "sign:";
					//兼容使用时忘记写 sign
					if (sign != null && sign.StartsWith(bwasignKey, StringComparison.OrdinalIgnoreCase))
					{
						// Strips a leading "sign:" prefix in any letter case, e.g. header "Sign:
						// abc" becomes "abc".
						sign = sign.Substring(bwasignKey.Length).Trim();
					}

					// The value may be null when the header is absent; fullVerify then returns
					// code 4.
					dictionary.Add("sign", sign);
				}

				(bool verify,int code) = signService.fullVerify(dictionary);
				if (!verify)
				{
					string msg = "非法请求";
					switch (code) {
						case 1:
							msg = "签名错误";
							break;
						case 2:
							msg = "验证超时";
							break;
						case 3:
							msg = "缺少时间戳参数";
							break;
						case 4:
							msg = "缺少签名";
							break;
						default:
							break;
					
					}

					logger.LogWarning("请求验证错误 : "+msg+"!");
					// The client always gets the same generic failure with code "2"; the specific
					// reason is written only to the log.
					context.Result = new JsonResult(ApiResult.toFail("2", "非法请求!"))
						{ ContentType = "application/json; charset=utf-8" };
					
				}
			}
		}
	}
}
