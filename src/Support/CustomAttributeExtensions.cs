/*
 * Reads a value from an attribute on a type, or on one of its properties or fields, through a
 * selector delegate, and caches non-null results. The public overloads differ only in whether a
 * member name is passed. Both go through _GetAttributeValue, which builds a cache key from the
 * attribute, the type, the member and the selector method. It always computes the value fresh,
 * then returns whatever was first stored under that key.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Metadata;

namespace Allelor.Core.Support
{
    /// <summary>
    /// 获取属性值
    /// </summary>
    public static class CustomAttributeExtensions
    {
        /// <summary>  
        /// 内存缓存  
        /// </summary>  
        private static readonly ConcurrentDictionary<string, object> _Cache = new ConcurrentDictionary<string, object>();

        #region Class  
        /// <summary>  
        /// 获取类 Attribute 特性标签值  
        /// </summary>  
        /// <typeparam name="TAttribute">特性类类型</typeparam>  
        /// <typeparam name="TReturn">返回值类型</typeparam>  
        /// <param name="sourceType">类类型（例如：typeof(ExampleClass)）</param>  
        /// <param name="attributeValueAction"></param>  
        /// <returns></returns>  
        public static TReturn GetCustomAttributeValue<TAttribute, TReturn>(this Type sourceType, Func<TAttribute, TReturn> attributeValueAction) where TAttribute : Attribute
        {
            return _GetAttributeValue(sourceType, attributeValueAction, null);
        }
        #endregion

        #region Class Property  
        /// <summary>  
        /// 获取类属性 Attribute 特性标签值  
        /// </summary>  
        /// <typeparam name="TAttribute">特性类类型</typeparam>  
        /// <typeparam name="TReturn">返回值类型</typeparam>  
        /// <param name="sourceType">类类型（例如：typeof(ExampleClass)）</param>  
        /// <param name="propertyName">属性名称（例如："StudentName"）</param>  
        /// <param name="attributeValueAction"></param>  
        /// <returns></returns>  
        public static TReturn GetCustomAttributeValue<TAttribute, TReturn>(this Type sourceType, Func<TAttribute, TReturn> attributeValueAction, string propertyName) where TAttribute : Attribute
        {
            return _GetAttributeValue(sourceType, attributeValueAction, propertyName);
        }
        #endregion

        #region Target Base  
        /// <summary>  
        /// 获取目标 Attribute 特性标签值  
        /// </summary>  
        /// <typeparam name="TAttribute">特性类类型</typeparam>  
        /// <typeparam name="TReturn">返回值类型</typeparam>  
        /// <param name="sourceType">要获取 Attribute 的类信息</param>  
        /// <param name="attributeFunc">获取 Attribute 信息的委托方法</param>  
        /// <param name="attributeValueAction">针对 Attribute 赋值的委托方法</param>  
        /// <returns></returns>  
        private static TReturn _GetAttributeValue<TAttribute, TReturn>(Type sourceType, Func<TAttribute, TReturn> attributeValueAction, string propertyName) where TAttribute : Attribute
        {
            // For example, type "A.B", member "Name" and attribute "X.YAttribute" give
            // "A.B.Name.X.YAttribute#" followed by the selector method's handle, so a different
            // selector on the same attribute gets its own entry.
            string key = BuildKey<TAttribute>(sourceType, propertyName) + "#" + attributeValueAction.Method.MethodHandle.Value;
            // The value is computed on every call, even when an entry already exists for the key.
            TReturn value = GetValue(sourceType, attributeValueAction, propertyName);
            if (value != null)
            {
                // GetOrAdd keeps the first value stored for a key, so later calls return that
                // value rather than the one just computed.
                var cache = _Cache.GetOrAdd(key, k => value);
                if (cache is TReturn cached)
                {
                    return cached;
                }
            }
            // 避免返回null值  
            return default(TReturn);
        }
        /// <summary>  
        /// 构造键值名称  
        /// </summary>  
        /// <typeparam name="TAttribute"></typeparam>  
        /// <param name="type"></param>  
        /// <param name="propertyName"></param>  
        /// <returns></returns>  
        private static string BuildKey<TAttribute>(Type type, string propertyName) where TAttribute : Attribute
        {
            var key = typeof(TAttribute).FullName;
            return string.IsNullOrEmpty(propertyName)
                      ? type.FullName + "." + key
                      : type.FullName + "." + propertyName + "." + key;
        }
        #endregion

        #region 获取Attribute的值  

        /// <summary>  
        /// 获取Attribute的值  
        /// </summary>  
        /// <typeparam name="TAttribute"></typeparam>  
        /// <typeparam name="TReturn"></typeparam>  
        /// <param name="type"></param>  
        /// <param name="propertyName"></param>  
        /// <param name="attributeValueAction"></param>  
        /// <returns></returns>  
        private static TReturn GetValue<TAttribute, TReturn>(this Type type, Func<TAttribute, TReturn> attributeValueAction, string propertyName)
              where TAttribute : Attribute
        {
            TAttribute attribute = default(TAttribute);
            if (string.IsNullOrEmpty(propertyName))
            {
                attribute = type.GetCustomAttribute<TAttribute>(false);
            }
            else
            {
                // A member name matching a public property is used first; a public field is tried
                // only when no such property exists. If neither exists, the result is the default.
                var property = type.GetProperty(propertyName);
                if (property != null)
                {
                    attribute = property.GetCustomAttribute<TAttribute>(false);
                }
                else
                {
                    var field = type.GetField(propertyName);
                    if (field != null)
                    {
                        attribute = field.GetCustomAttribute<TAttribute>(false);
                    }
                }
            }

            return (attribute != null) ? attributeValueAction(attribute) : default(TReturn);
        }
        #endregion
    }
}
