/*
 * Defines small types that the framework finds by attribute and checks what the running host makes
 * of them. Services are registered by interface or by name, and a component gets constructor,
 * property and setting injection. A job runs on a cron schedule, and a controller has its requests
 * guarded by a sign check. The tests reach everything through the shared Hosts test host, so the
 * job and routes exist only once that host has started.
 */
using System.Net;
using System.Text;
using Allelor.Core;
using Allelor.Core.Filters;
using Allelor.Core.Ioc;
using Allelor.Core.ScheduledTask;
using Allelor.Core.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Quartz;
using Xunit;

namespace Allelor.Tests
{
	public interface IGreeter { }

	/// <summary>
	/// Registered under IGreeter, so resolving the interface gives a Greeter.
	/// </summary>
	[AllelorService(typeof(IGreeter))]
	public class Greeter : IGreeter { }

	/// <summary>
	/// Registered under the key "named", which the host resolves through GetService("named").
	/// </summary>
	[AllelorService("named")]
	public class NamedService { }

	[AllelorComponent]
	public class Component
	{
		/// <summary>
		/// Constructor parameters take both services and setting values; the settings read as text
		/// here.
		/// </summary>
		public Component(SignService sign, [AllelorSettingValue("allelor:jwt:issuer")] string issuer)
		{
			this.sign = sign;
			this.issuer = issuer;
		}
		public SignService sign;
		public string issuer;
		[AllelorInject]
		public JwtService jwt { get; set; }
		[AllelorSettingValue("allelor:email:host")]
		public string host { get; set; }
		/// <summary>
		/// Setting text is converted to the property type, as the test expects 4650 and true.
		/// </summary>
		[AllelorSettingValue("allelor:email:port")]
		public int port { get; set; }
		[AllelorSettingValue("allelor:db:autoCloseDbConnection")]
		public bool autoClose { get; set; }
	}

	/// <summary>
	/// The six-field cron fires every second.
	/// </summary>
	[AllelorComponent, Scheduled("* * * * * ?")]
	public class TickJob : IJob
	{
		public static readonly TaskCompletionSource ran = new();
		public Task Execute(IJobExecutionContext context)
		{
			// TrySetResult because the job fires again every second and a second SetResult would
			// throw.
			ran.TrySetResult();
			return Task.CompletedTask;
		}
	}

	/// <summary>
	/// The sign check sits on the whole controller; open is reachable unsigned only through
	/// AllowAnonymous.
	/// </summary>
	[BmsRequestSign, Route("/test/")]
	public class SignedController : ControllerBase
	{
		[AllelorInject]
		public SignService signService { get; set; }

		[HttpGet("signed"), HttpPost("signed")]
		public string signed() => "ok";

		[AllowAnonymous, HttpGet("open")]
		public string open() => signService != null ? "injected" : "none";
	}

	public class FrameworkTests
	{
		[Fact]
		public void iocRegistersAndInjects()
		{
			var component = Hosts.get<Component>();
			Assert.Same(Hosts.get<SignService>(), component.sign);
			Assert.Equal("allelor", component.issuer);
			Assert.Same(Hosts.get<JwtService>(), component.jwt);
			Assert.Equal(("127.0.0.1", 4650, true), (component.host, component.port, component.autoClose));
			Assert.IsType<Greeter>(Hosts.get<IGreeter>());
			Assert.IsType<NamedService>(Hosts.framework.Services.GetService("named"));
		}

		[Fact]
		public void scheduledJobRunsOnceStarted()
		{
			Assert.NotNull(Hosts.framework);
			// No waiting here: it needs the scheduler to have fired at least once before this
			// assertion runs.
			Assert.True(TickJob.ran.Task.IsCompleted);
		}

		[Fact]
		public async Task requestSignIsChecked()
		{
			var client = Hosts.framework.GetTestClient();
			var sign = Hosts.get<SignService>();
			string now = DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString();
			// The sign covers a and timestamp only; every accepted request below sends exactly
			// those two values.
			string valid = sign.create(new() { ["a"] = "1", ["timestamp"] = now });
			async Task<string> send(HttpRequestMessage request) => await (await client.SendAsync(request)).Content.ReadAsStringAsync();
			HttpRequestMessage get(string query) => new(HttpMethod.Get, "/test/signed?" + query);
			HttpRequestMessage post(HttpContent content) => new(HttpMethod.Post, "/test/signed") { Content = content };

			Assert.Equal("ok", await send(get($"a=1&timestamp={now}&sign={valid}")));
			// The same values sent as a JSON body are accepted as well.
			Assert.Equal("ok", await send(post(new StringContent($"{{\"a\":1,\"timestamp\":{now},\"sign\":\"{valid}\"}}", Encoding.UTF8, "application/json"))));
			// Form posts are read the same way.
			Assert.Equal("ok", await send(post(new FormUrlEncodedContent(new Dictionary<string, string> { ["a"] = "1", ["timestamp"] = now, ["sign"] = valid }))));
			foreach (string header in new[] { valid, "sign: " + valid })
			{
				var request = get($"a=1&timestamp={now}");
				// The sign may also come in the bwasign header, bare or with a "sign: " prefix.
				request.Headers.Add("bwasign", header);
				Assert.Equal("ok", await send(request));
			}

			string old = DateTimeOffset.Now.AddHours(-1).ToUnixTimeMilliseconds().ToString();
			// Refused: a changed value, an hour-old timestamp with a correct sign, a missing
			// timestamp, and a missing sign.
			foreach (string query in new[] { $"a=2&timestamp={now}&sign={valid}", $"a=1&timestamp={old}&sign={sign.create(new() { ["a"] = "1", ["timestamp"] = old })}", $"a=1&sign={valid}", $"a=1&timestamp={now}" })
			{
				var response = await client.SendAsync(get(query));
				// Every refusal gives the same fail result with state 2.
				Assert.Equal(Hosts.result("2", "非法请求!"), await Hosts.read(response));
			}
			Assert.Equal("injected", await send(new(HttpMethod.Get, "/test/open")));
		}
	}
}
