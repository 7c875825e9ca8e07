/*
 * Builds objects for the custom container and fills their marked properties. builder picks the
 * first constructor whose parameters can all be supplied, either from the service provider or from
 * configuration settings. It then runs propertyInjection and records the lifetime the type was
 * built with. propertyInjection reads that record to decide whether an injected dependency needs
 * its own properties filled again.
 */
using Allelor.Core.Ioc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Allelor.Core
{
    public class AllelorServiceFactory
    {

        /// <summary>
        /// Keyed by the implementation type passed to builder; the first lifetime recorded for a
        /// type is kept.
        /// </summary>
        static ConcurrentDictionary<Type, ServiceLifetime> ServiceLifetimeMap = new ConcurrentDictionary<Type, ServiceLifetime>();


        /// <summary>
        /// Only public instance properties are examined; inherited attributes count because
        /// IsDefined is called with inherit set to true.
        /// </summary>
        public static void propertyInjection(IServiceProvider serviceProvider, Type type, object instance)
        {
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo property in properties)
            {
                if (property.IsDefined(typeof(AllelorInject), true))
                {
                    var injtype = property.PropertyType;
                    var service = serviceProvider.GetService(injtype);
                    // Dependencies recorded with a non-singleton lifetime get their own properties
                    // injected again, while singletons keep what they got when first built. A
                    // property typed by an interface is not found here, because the map holds
                    // implementation types.
                    if (ServiceLifetimeMap.ContainsKey(injtype) && ServiceLifetimeMap[injtype] != ServiceLifetime.Singleton)
                    {
                        AllelorServiceFactory.propertyInjection(serviceProvider, injtype, service);
                    }
                    property.SetValue(instance, service);
                }
                else if (property.IsDefined(typeof(AllelorSettingValue), true))
                {
                    var settingValue = property.GetCustomAttribute<AllelorSettingValue>();
                    var config = serviceProvider.GetService<IConfiguration>();
                    if (config != null && settingValue != null && !string.IsNullOrEmpty(settingValue.value))
                    {
                        // A missing key leaves the property at its current value rather than
                        // clearing it.
                        var value = config[settingValue.value];
                        if (value != null)
                        {
                            // Only int, long, float, double, string and bool are converted;
                            // properties of any other type are left unset. The numeric Parse calls
                            // throw on text they cannot read.
                            if (property.PropertyType == typeof(int))
                            {
                                property.SetValue(instance, int.Parse(value));
                            }
                            else if (property.PropertyType == typeof(long))
                            {
                                property.SetValue(instance, long.Parse(value));
                            }
                            else if (property.PropertyType == typeof(float))
                            {
                                property.SetValue(instance, float.Parse(value));
                            }
                            else if (property.PropertyType == typeof(double))
                            {
                                property.SetValue(instance, double.Parse(value));
                            }
                            else if (property.PropertyType == typeof(String))
                            {
                                property.SetValue(instance, value);
                            }
                            else if (property.PropertyType == typeof(bool))
                            {
                                // Only "true" in any letter case becomes true; for example "TRUE"
                                // gives true, while "1" or "yes" gives false.
                                property.SetValue(instance, string.Equals(value, "True", StringComparison.OrdinalIgnoreCase));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 构造服务对象
        /// </summary>
        /// <param name="serviceProvider"></param>
        /// <param name="type"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        public static object builder(IServiceProvider serviceProvider, Type type, ServiceLifetime scope = ServiceLifetime.Scoped)
        {

            var constructors = type.GetConstructors();
            ConstructorInfo constructor = null;
            List<object> parameterObjs = null;

            // Constructors are tried in the order reflection returns them, and the first one whose
            // parameters are all satisfied wins.
            foreach (var c in constructors)
            {

                var parameters = c.GetParameters();
                parameterObjs = new List<object>();
                int size = parameters.Length;

                foreach (var param in parameters)
                {
                    // A parameter is taken from the container first; configuration is used only
                    // when the container returns null for its type.
                    object paramObj = serviceProvider.GetService(param.ParameterType);
                    if (paramObj != null)
                    {
                        parameterObjs.Add(paramObj);
                    }
                    else if (param.IsDefined(typeof(AllelorSettingValue)))
                    {

                        var settingValue = param.GetCustomAttribute<AllelorSettingValue>();
                        var config = serviceProvider.GetService<IConfiguration>();
                        var value = config != null && settingValue != null && !string.IsNullOrEmpty(settingValue.value) ? config[settingValue.value] : null;

                        if (value != null)
                        {
                            // The setting's text is converted to the parameter type; for example
                            // an int parameter with the value "30" gets 30, and text that cannot
                            // be converted throws.
                            parameterObjs.Add(Convert.ChangeType(value, param.ParameterType));
                        }
                        else
                        {
                            if (param.IsOptional)
                            {
                                parameterObjs.Add(param.DefaultValue);
                            }
                            else
                            {
                                // A setting-marked parameter with no value and no default still
                                // counts as satisfied and receives null.
                                parameterObjs.Add(null);
                            }
                        }
                    }
                    else
                    {
                        // A parameter that neither the container nor a setting can supply ends the
                        // attempt for this constructor, so its list comes up short.
                        break;
                    }
                }
                // The constructor is used only when every parameter produced a value; for example
                // 2 parameters with 1 value moves on to the next constructor.
                if (size == parameterObjs.Count)
                {
                    constructor = c;
                    break;
                }

            }

            // With no matching constructor, the type is created through its parameterless
            // constructor, which throws if it has none.
            var obj = (constructor == null ? Activator.CreateInstance(type) : constructor.Invoke(parameterObjs.ToArray()));

            propertyInjection(serviceProvider, type, obj);


            // 对象工厂
            ServiceLifetimeMap.TryAdd(type, scope);

            return obj;
        }

    }
}
