/*
 * Creates and checks request signatures. Non-empty parameters other than "sign" are sorted by
 * ordinal key order and joined as key=value pairs with "&". The joined text is Base64-encoded,
 * joined to the secret with "#", MD5-hashed and lowercased. fullVerify checks, in order, that a
 * sign is present, that the timestamp is present and valid, that it has not expired, and that the
 * sign matches, returning codes 4, 3, 2, 1, or 0 on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Allelor.Core.Ioc;
using Allelor.Core.Support;
using Allelor.Core.Support.Security;

namespace Allelor.Core.Services
{
	[AllelorComponent]
	public class SignService
	{
		[AllelorSettingValue("allelor:sign:expiresIn")]
		public string expiresIn { get; set; } = "5";

		[AllelorSettingValue("allelor:sign:secret")]
		public string secret { get; set; }

		public SignService build(string secret,int expiresIn)
		{
			// Returns a new configured instance and leaves this one unchanged.
			SignService me= new SignService();
			me.expiresIn = expiresIn.ToString();
			me.secret = secret;

			return me;
		}


		public string create(Dictionary<string, string> paramList) {
			if (string.IsNullOrEmpty(secret))
				throw new Exception("未配置签名密钥！");
			string[] keys = paramList.Keys.ToArray();
			string query = "";
			Array.Sort(keys, string.CompareOrdinal);
			foreach (string key in keys)
			{
				string value = paramList[key];
				// For {b:"2", a:"1", c:""} the string is "a=1&b=2"; empty values and the sign
				// itself are excluded.
				if (!string.IsNullOrEmpty(value) && key != "sign")
				{
					if (!string.IsNullOrEmpty(query))
						query += "&";
					query = query + key + "=" + value;
				}
			}
			return SecurityExd.toMd5((StringExtensions.encodeBase64(query) + "#" + secret)).ToLower();
		}

		/// <returns>
		/// 验证结果，true 验证成功
		/// </returns>
		public (bool status, int code) fullVerify(Dictionary<string, string> paramList) {

			string sign = paramList.ContainsKey("sign") && paramList["sign"] != null ? paramList["sign"] : "";
			if (string.IsNullOrEmpty(sign)) { 
				return (false,4);
			}

			string signTime = paramList.ContainsKey("timestamp") && paramList["timestamp"] != null ? paramList["timestamp"] : "";
			if (string.IsNullOrEmpty(signTime) || !long.TryParse(signTime, out long time))
			{
				return (false, 3);
			}

			long nowTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
			// The timestamp is in milliseconds and expiresIn in seconds: with the default "5", a
			// request stamped more than 5,000 ms ago is rejected, while later timestamps always
			// pass.
			if (nowTime > (time + (long.Parse(expiresIn) * 1000))) {
				return (false, 2);
			}

			string serverSign = create(paramList);
			// An ordinal, case-sensitive comparison, so the client must send the lowercase hex
			// digest.
			if (serverSign != sign)
			{
				return (false,1);
			}

			return (true,0);
		}


		public bool verify(Dictionary<string, string> paramList)
		{
			return fullVerify(paramList).status;
		}
	}
}
