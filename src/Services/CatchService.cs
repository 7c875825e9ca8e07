/*
 * Stores values under string keys with a lifetime: set wraps each value with its creation time in
 * Unix milliseconds, and get returns it only while it is younger than its expire, otherwise the
 * type's default.
 */
using Allelor.Core.Ioc;
using System;
using System.Collections.Generic;

namespace Allelor.Core.Services
{
    [AllelorComponent]
    public class CatchService:Dictionary<string,object>
    {
        public void set<T>(string key,T data, long expire)
        {
            this[key] = new CatchData<T>(expire, data);
        }

        public T? get<T>(string key)
        {
            CatchData<T> data = ContainsKey(key) ? 
                (CatchData<T>)this[key]:null;
            if (data == null)
            {
                return default;
            }
            // Age is in milliseconds, so an entry set with expire 5000 is returned for under five
            // seconds.
            long nowtime = (long)(DateTime.Now.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;
            if (data != null && nowtime - data.time < data.expire)
            {
                return data.data;
            }
            return default;
        }
    }

    class CatchData<T>
    {
        public CatchData(long expire, T data)
        {
            // Creation time in Unix milliseconds, which get compares with the current time.
            this.time = (long)(DateTime.Now.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;
            this.expire = expire;
            this.data = data;
        }
        public long time;
        public long expire;
        public T data;
    }
}
