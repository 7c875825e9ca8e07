/*
 * Defines attributes that mark classes for dependency-injection registration with a
 * ServiceLifetime, and that mark properties or parameters to receive either a configuration value
 * or an injected service.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.CompilerServices;

namespace Allelor.Core.Ioc {
	/// <summary>
	/// scope 生命周期 
	///		single 单例
	///		lifetime 一次请求周期内唯一
	///		instant 实时创建
	/// </summary>
	public enum AllelorInjectScope
	{
		single, lifetime, instant
	}


	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class AllelorService : Attribute
	{

		public Type type;
		public string value;

		/// <summary>
		/// Defaults to Singleton; AllelorEntity and AllelorDto pass Scoped instead.
		/// </summary>
		public ServiceLifetime scope = ServiceLifetime.Singleton;

		public AllelorService() {
		}

		public AllelorService(Type type)
		{
			this.type = type;
		}
		public AllelorService(string value)
		{
			this.value = value;
		}
		/// <summary>
		/// A call with a single Type or string argument binds to the one-argument constructor,
		/// because C# prefers overloads without omitted optional parameters; either way the scope
		/// stays Singleton.
		/// </summary>
		public AllelorService(ServiceLifetime scope=ServiceLifetime.Singleton)
		{
			this.scope = scope;
		}
		public AllelorService(Type type, ServiceLifetime scope = ServiceLifetime.Singleton)
		{
			this.type = type;
			this.scope = scope;
		}
		public AllelorService(string value,ServiceLifetime scope = ServiceLifetime.Singleton)
		{
			this.value = value;
			this.scope = scope;
		}

		
	}

	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class AllelorComponent : AllelorService
	{
		public AllelorComponent()
		{
			
		}

	}
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class AllelorEntity : AllelorService
	{
		/// <summary>
		/// Entities get one instance per scope rather than a shared singleton.
		/// </summary>
		public AllelorEntity():base(ServiceLifetime.Scoped)
		{

		}

	}
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class AllelorDto : AllelorService
	{
		public AllelorDto():base(ServiceLifetime.Scoped) {

		}


	}

	

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
	public class AllelorSettingValue : Attribute
	{
		/// <summary>
		/// Configuration key path, e.g. "allelor:storage:max" as used by FileStorageService.
		/// </summary>
		public string value;

		public AllelorSettingValue(string value) {
			this.value = value;
		}
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
	public class AllelorInject:Attribute
	{
		/// <summary>
		/// Carries no data; its presence alone marks the member.
		/// </summary>
		public AllelorInject() { 
		}
		
	}
}
