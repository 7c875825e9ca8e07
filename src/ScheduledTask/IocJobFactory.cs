/*
 * Quartz job factory that resolves each fired job's class from the service provider, so jobs get
 * their dependencies injected, and disposes returned jobs that are IDisposable.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Spi;

namespace Allelor.Core.ScheduledTask
{
	public class IocJobFactory : IJobFactory
	{
		private readonly IServiceProvider _serviceProvider;
		public IocJobFactory(IServiceProvider serviceProvider)
		{
			this._serviceProvider = serviceProvider;
		}
		public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
		{
			// GetService yields null when the job type is not registered.
			return _serviceProvider.GetService(bundle.JobDetail.JobType) as IJob;
		}
		public void ReturnJob(IJob job)
		{
			(job as IDisposable)?.Dispose();
		}
	}
}
