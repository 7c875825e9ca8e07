/*
 * Sets up the custom IoC layer on top of the ASP.NET Core service collection. The constructor
 * wraps the existing controller activator in a proxy that adds property injection, and it
 * registers the startup filter and the Quartz scheduler factory. It also queues the executing and
 * entry assemblies for scanning. initialization then scans every queued assembly once. Types
 * marked AllelorService get a factory registration, and scheduled IJob types get a cron trigger.
 * Because it adds to builder.Services, it has to run before the application is built.
 */
using Allelor.Core.Ioc;
using Allelor.Core.ScheduledTask;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Allelor.Core
{
    /// <summary>
    /// 一个应用
    /// </summary>
    public sealed class AllelorAppliction
    {
        /// <summary>
        /// A process-wide map from a service's name to its implementation type, read by the
        /// name-based GetService extension; it is static, so it is shared by every application
        /// instance.
        /// </summary>
        public static Dictionary<string,Type> serviceMapping = new Dictionary<string,Type>();
        public WebApplicationBuilder builder;
        public IServiceCollection services;
        public ISchedulerFactory schedulerFactory;
        /// <summary>
        /// Assemblies queued by register; initialization reads only what is queued by the time it
        /// runs.
        /// </summary>
        List<Assembly> assemblys = new List<Assembly>();
        bool initialized = false;
        
        /// <summary>
        /// Expects an IControllerActivator to be registered already. Otherwise its implementation
        /// type is null, and building the proxy type from it fails.
        /// </summary>
        public AllelorAppliction(WebApplicationBuilder builder) 
        {
            services = builder.Services;
            this.builder = builder;
            
            //获取派工类型
            var serviceDescriptor = builder.Services.FirstOrDefault(m => m.ServiceType == typeof(IControllerActivator));
            var serviceImplementationType = serviceDescriptor?.ImplementationType;
            var proxyType = typeof(AllelorControllerActivatorProxy<>).MakeGenericType(serviceImplementationType);
            // The original activator is re-registered as its own concrete type, with the same
            // lifetime, so the proxy's constructor can receive it from the container.
            builder.Services.Remove(serviceDescriptor);
            builder.Services.Add(ServiceDescriptor.Describe(serviceImplementationType, serviceImplementationType, serviceDescriptor.Lifetime));
            builder.Services.Add(ServiceDescriptor.Describe(typeof(IControllerActivator), proxyType, serviceDescriptor.Lifetime));

            builder.Services.AddSingleton<IStartupFilter, AllelorStartupFilter>();

            // The factory instance is kept in a field as well as registered, so initialization and
            // the startup filter use the same scheduler.
            builder.Services.AddSingleton(typeof(ISchedulerFactory), schedulerFactory = new StdSchedulerFactory());
            builder.Services.AddSingleton<IJobFactory, IocJobFactory>();

            register(Assembly.GetExecutingAssembly());
            register(Assembly.GetEntryAssembly());

        }
        /// <summary>
        /// 初始化
        /// </summary>
       public void initialization()
        {

            // The flag makes later calls do nothing, which prevents duplicate registrations and
            // duplicate job schedules.
            if (!initialized)
            {
                initialized = true;
                IScheduler scheduler = schedulerFactory.GetScheduler().GetAwaiter().GetResult();
                //注入组件
                foreach (var assembly in assemblys)
                {

                    Type[] types = assembly.GetTypes();
                    foreach (Type type in types)
                    {
                        var attribute = type.GetCustomAttribute<AllelorService>(false);

                        if (attribute != null)
                        {
                            // Registers under the attribute's explicit type when one is given,
                            // otherwise under the class itself.
                            var serviceType = attribute.type != null ? attribute.type : type;
                            // The factory builds the implementation class with
                            // AllelorServiceFactory.builder on each resolve the lifetime allows,
                            // so constructor and property injection both apply.
                            Func<IServiceProvider, object> factory = delegate (IServiceProvider serviceProvider)
                            {
                                return AllelorServiceFactory.builder(serviceProvider, type, attribute.scope);
                            };
                            builder.Services.Add(new ServiceDescriptor(serviceType, factory, attribute.scope));
                            // Named lookup is recorded only for services registered under their
                            // own class. Dictionary.Add throws if two services use the same name.
                            if (attribute.type == null && !string.IsNullOrEmpty(attribute.value))
                            {
                                serviceMapping.Add(attribute.value, type);
                            }
                        }
                        // Only IJob types that also carry a ScheduledAttribute get scheduled;
                        // other jobs are ignored here.
                        if (type.GetInterface("IJob") != null)
                        {
                            // 获取该类型上的 Attribute，没有则为空
                            var scheduledExpress = type.GetCustomAttribute<ScheduledAttribute>(false);
                            if(scheduledExpress != null)
                            {
                                ITrigger trigger = TriggerBuilder.Create()
                                .WithCronSchedule(scheduledExpress.expresstion)
                                .Build();
                                IJobDetail jobDetail = JobBuilder.Create(type).Build();
                                // Jobs are added to the scheduler now, but they fire only after
                                // the startup filter starts it.
                                scheduler.ScheduleJob(jobDetail, trigger).GetAwaiter().GetResult();
                            }
                           
                        }
                    }
                }
            }
            
        }
        /// <summary>
        /// 注册模块
        /// </summary>
        /// <param name="assembly"></param>
        public void register(Assembly assembly)
        {
            assemblys.Add(assembly);
        }

       
    }
    /// <summary>
    /// Decorates the framework's controller activator. It creates controllers exactly as the
    /// original does, then fills their AllelorInject and AllelorSettingValue properties from the
    /// request's services.
    /// </summary>
    internal class AllelorControllerActivatorProxy<TControllerActivator> : IControllerActivator where TControllerActivator : IControllerActivator
    {
        private readonly TControllerActivator originalControllerActivator;
        public AllelorControllerActivatorProxy(TControllerActivator controllerActivator)
        {

            originalControllerActivator = controllerActivator;
        }

        public object Create(ControllerContext context)
        {
            var serviceProvider = context.HttpContext.RequestServices;
            // Uses the declared controller type from the action descriptor to find injectable
            // properties.
            var controllerType = context.ActionDescriptor.ControllerTypeInfo.AsType();
            var controller = originalControllerActivator.Create(context);

            AllelorServiceFactory.propertyInjection(serviceProvider, controllerType, controller);

            return controller;
        }

        public void Release(ControllerContext context, object controller)
        {
            originalControllerActivator.Release(context, controller);
        }
    }
}
