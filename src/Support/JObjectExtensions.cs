/*
 * Turns a Newtonsoft JObject into nested plain dictionaries and lists. Objects become dictionaries
 * and arrays become lists, recursively, through the two mutually recursive methods. Scalars
 * directly under an object are stored as strings, while scalars inside arrays keep their raw
 * values.
 */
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
                // Exact type checks are used, so subclasses of the token types fall through to the
                // ToString branch.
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
                    // Array elements keep the raw scalar, so for [1, null] the list holds the
                    // number 1 and null, not strings.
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

            IEnumerable<JProperty> properties = obj.Properties();
            foreach (JProperty property in properties)
            {
                if (property.Value.GetType().Equals(typeof(JArray)))
                {
                    datas.Add(property.Name, convertJArray((JArray)property.Value));
                }
                else if (property.Value.GetType().Equals(typeof(JObject)))
                {
                    datas.Add(property.Name, ((JObject)property.Value).ToDictionary());
                }
                else
                {
                    // Object members that are scalars are stored as strings; for example {"a":1}
                    // gives a:"1".
                    datas.Add(property.Name, property.Value.ToString());
                }
            }
            return datas;
        }
    }

}
