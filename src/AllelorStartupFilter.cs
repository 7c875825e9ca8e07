/*
 * Registered as a startup filter so it runs while the request pipeline is being built. It fetches
 * the scheduler from the shared factory and gives it the container-backed job factory. It starts
 * the scheduler, so jobs scheduled during initialization begin firing, and then lets the rest of
 * the pipeline be configured.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Spi;
using System;

namespace Allelor.Core
{
    internal class AllelorStartupFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            return (app) =>
            {
                var schedulerFactory = app.ApplicationServices.GetService<ISchedulerFactory>();
                var scheduler = schedulerFactory.GetScheduler().GetAwaiter().GetResult();
                // The job factory must be set before Start so that every job instance is created
                // through it.
                scheduler.JobFactory = app.ApplicationServices.GetService<IJobFactory>();
                scheduler.Start().GetAwaiter().GetResult();
                next(app);
            };
        }
    }
}
