/*
 * Keeps values in a concurrent map keyed by string, each wrapped with its write time and a
 * lifetime in milliseconds. set overwrites any entry for the key. get returns the value only while
 * it is younger than its lifetime and otherwise returns default; expired entries are never removed
 * from the map.
 */
using Allelor.Core.Ioc;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Dynamic;

namespace Allelor.Core.Services
{
    [AllelorComponent()]
    public class CacheService: ConcurrentDictionary<string,object>
    {
        public void set<T>(string key, T data, long expire)
        {
           
            base[key] = new CacheData<T>(expire, data);
        }
        public T get<T>(string key)
        {
            // If the entry was stored with a different T, this cast throws InvalidCastException.
            var result= ContainsKey(key)? (CacheData<T>)base[key] : null;
            if (result == null)
            {
               return default(T);
            }
            long time = (long)((DateTime.Now.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds);
            // Example: an entry stored at time t with expire 5000 is returned at t+4999 and gives
            // default at t+5000.
            if (result != null && time - result.time < result.expire)
            {
               return result.data ;
            }
            return default(T);
        }
    }
    class CacheData<T>
    {
        public CacheData(long expire, T data)
        {
            this.time = (long)((DateTime.Now.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds);
            this.expire = expire;
            this.data = data;
        }
        public long time; //单位毫秒
        public long expire;//单位毫秒
        public T data;
    }
}
