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
            return async (app) =>
            {
                var schedulerFactory = app.ApplicationServices.GetService<ISchedulerFactory>();
                var scheduler = await schedulerFactory.GetScheduler();
                scheduler.JobFactory = app.ApplicationServices.GetService<IJobFactory>();
                await scheduler.Start();
                next(app);
            };
        }
    }
}
