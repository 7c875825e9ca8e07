/*
 * Entry-point extensions: create and initialize the application on a WebApplicationBuilder, add
 * the exception middleware to the pipeline, and look up a service by its registered name.
 */
using Allelor.Core.Ioc;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Allelor.Core
{
    public static class AllelorExtensions
    {
        /// <summary>
        /// 创建一个Bwa应用
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="func"></param>
        public static void createAllelorAppliction(this WebApplicationBuilder builder, Action<AllelorAppliction> func)
        {
            var allelorApp = new AllelorAppliction(builder);
            // The callback runs before initialization, so assemblies it registers are included in
            // the scan.
            func(allelorApp);
            // A transient registration whose factory always returns the same object, so every
            // resolve gives this one instance.
            builder.Services.AddTransient<AllelorAppliction>(_ => allelorApp);
            allelorApp.initialization();
        }

        /// <summary>
        /// 使用全局异常
        /// </summary>
        /// <param name="app"></param>
        public static void useAllelorException(this IApplicationBuilder app)
        {
            app.UseMiddleware<AllelorExceptionMiddleware>();
        }

        public static object? GetService(this IServiceProvider serviceProvider,string value)
        {

            // Returns null when the name is unknown or the mapped type cannot be resolved from
            // this provider.
            return AllelorAppliction.serviceMapping.ContainsKey(value) ? serviceProvider.GetService(AllelorAppliction.serviceMapping[value]) : null;
        }

    }
}
