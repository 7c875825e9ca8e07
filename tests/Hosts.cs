using System.Text;
using System.Text.Json;
using Allelor.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Allelor.Tests
{
	/// <summary>
	/// The two hosts of the test run, each made once: the program itself (app/, outside Development),
	/// and the framework set up as the program does it, with this assembly registered, on app/'s settings.
	/// All hosts of a process share one Quartz scheduler, whose job factory is the last started host's:
	/// the framework host starts first and waits for its scheduled job's first run.
	/// </summary>
	public static class Hosts
	{
		public static readonly WebApplication framework = createFramework();
		public static readonly WebApplicationFactory<Program> program = createProgram();

		/// <summary>The repository's root, where the stand-ins keep their files.</summary>
		public static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

		public static T get<T>() => framework.Services.GetRequiredService<T>();

		public static Dictionary<string, string> result(string state, string msg) => new() { ["state"] = state, ["msg"] = msg };

		public static IFormFile upload(string name, string content)
		{
			var bytes = Encoding.UTF8.GetBytes(content);
			return new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", name);
		}

		public static async Task<Dictionary<string, string>> read(HttpResponseMessage response)
		{
			return JsonSerializer.Deserialize<Dictionary<string, string>>(await response.Content.ReadAsStringAsync());
		}

		static WebApplication createFramework()
		{
			var builder = WebApplication.CreateBuilder();
			builder.WebHost.UseTestServer();
			builder.Services.AddControllers().AddApplicationPart(typeof(Hosts).Assembly);
			builder.createAllelorAppliction(allelor => allelor.register(typeof(Hosts).Assembly));
			var app = builder.Build();
			app.useAllelorException();
			app.MapControllers();
			app.StartAsync().Wait();
			TickJob.ran.Task.Wait(TimeSpan.FromSeconds(10));
			return app;
		}

		static WebApplicationFactory<Program> createProgram()
		{
			return new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder.UseEnvironment("Production"));
		}
	}
}
