using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allelor.Core.Support
{
    public static class JObjectExtensions
    {
        private static List<Object> convertJArray(JArray obj)
        {
           return obj.Select(item =>
            {
                if (item.GetType().Equals(typeof(JObject)))
                {
                    return ((JObject)item).ToDictionary();
                }
                else if (item.GetType().Equals(typeof(JArray)))
                {
                    return convertJArray((JArray)item);
                }
                else if (item.GetType().Equals(typeof(JValue)))
                {
                    return ((JValue)item).Value;
                }
                return item.ToString();
            }).ToList();
        }
        /// <summary>
        /// 转换成字典
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static IDictionary<String, Object> ToDictionary(this JObject obj)
        {
            Dictionary<string, object> datas = new Dictionary<string, object>();

            IEnumerable<JProperty> prs = obj.Properties();
            foreach (JProperty pr in prs)
            {
                if (pr.Value.GetType().Equals(typeof(JArray)))
                {
                    datas.Add(pr.Name, convertJArray((JArray)pr.Value));
                }
                else if (pr.Value.GetType().Equals(typeof(JObject)))
                {
                    datas.Add(pr.Name, ((JObject)pr.Value).ToDictionary());
                }
                else
                {
                    datas.Add(pr.Name, pr.Value.ToString());
                }
            }
            return datas;
        }
    }

}
