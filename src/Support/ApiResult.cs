/*
 * Standard API response: a thread-safe dictionary that always holds "state" and "msg" and holds
 * "data" only when data is given.
 */
using System.Collections.Concurrent;
using System;

namespace Allelor.Core.Support
{
    public class ApiResult : ConcurrentDictionary<string, Object>
    {
        /// <summary>
        /// Copies each entry over the current keys, replacing existing values; a null argument
        /// leaves the result unchanged.
        /// </summary>
        public ApiResult addData(ConcurrentDictionary<string,Object> data = null)
        {
            if (data != null)
            {
                foreach(var item in data)
                    this[item.Key] = item.Value;
            } 
            return this;
        }
        public ApiResult addData(string key, Object val)
        {
            this[key] = val;
            return this;
        }

        public static ApiResult createApiResult(string state,Object data, string msg)
        {
            ApiResult result = new ApiResult();
            result["state"] = state;
            result["msg"] = msg;
            // A null payload omits the "data" key instead of storing a null under it.
            if (data != null)
            {
                result["data"] = data;
            }
            return result;
        }

        /// <summary>
        /// 创建一个成功的ApiResult
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static ApiResult toSuccess(object data= null)
        {
            return createApiResult("0", data,"ok");
        }

        /// <summary>
        /// 创建一个失败结果
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static ApiResult toFail(string state,string msg ="访问失败!")
        {
            return createApiResult(state,null,msg);
        }
        /// <summary>
        /// A single string argument binds to this overload, not the one with a default parameter;
        /// for example toFail("x") gives state "1" and msg "x".
        /// </summary>
        public static ApiResult toFail(string msg)
        {
            return createApiResult("1", null, msg);
        }
    }
}
