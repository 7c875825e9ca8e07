using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Allelor.Tests
{
	/// <summary>The running program's proxy routes and global exceptions, on a file served by a loopback listener.</summary>
	public class ProgramTests
	{
		/// <summary>
		/// Byte values 0 to 255 repeat, so the body is not text and any re-encoding would show.
		/// </summary>
		static readonly byte[] file = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
		static readonly string origin = serve();

		static string serve()
		{
			// Port 0 makes the system choose a free port, which is read and then handed to the
			// HttpListener.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			string prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
			probe.Stop();
			var listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			// Listening on localhost too means a refusal of that host comes from the program, not
			// from a failed connection.
			listener.Prefixes.Add(prefix.Replace("127.0.0.1", "localhost"));
			listener.Start();
			Task.Run(async () =>
			{
				while (true)
				{
					var context = await listener.GetContextAsync();
					// Any other path gets 404, which is what failingRequestAnswersRequestError
					// relies on.
					if (context.Request.Url.AbsolutePath == "/file.bin") context.Response.OutputStream.Write(file);
					else context.Response.StatusCode = 404;
					context.Response.Close();
				}
			});
			return prefix;
		}

		[Theory]
		[InlineData("/api/allelor/proxy/image", "image/jpeg")]
		[InlineData("/api/allelor/proxy/file/download", "application/octet-stream")]
		[InlineData("/api/res/proxy", null)]
		[InlineData("/api/res/download", "application/octet-stream")]
		public async Task proxyRoutesReturnTheBody(string route, string contentType)
		{
			var response = await Hosts.program.CreateClient().GetAsync(route + "?path=" + origin + "file.bin");
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			Assert.Equal(file, await response.Content.ReadAsByteArrayAsync());
			// A null contentType skips this check for that route.
			if (contentType != null) Assert.Equal(contentType, response.Content.Headers.ContentType.MediaType);

			var refused = await Hosts.program.CreateClient().GetAsync(route + "?path=" + origin.Replace("127.0.0.1", "localhost") + "file.bin");
			Assert.Equal(Hosts.result("1", "请求错误"), await Hosts.read(refused));
		}

		[Fact]
		public async Task failingRequestAnswersRequestError()
		{
			var response = await Hosts.program.CreateClient().GetAsync("/api/res/proxy?path=" + origin + "missing");
			// The listener answers 404 for "missing", and the program turns that into state 1.
			Assert.Equal(Hosts.result("1", "请求错误"), await Hosts.read(response));
		}
	}
}
