using Allelor.Core;
using Allelor.Core.Services;
using Allelor.Mod.Bms.Services;
using Microsoft.AspNetCore.Hosting;
using Xunit;

namespace Allelor.Tests
{
	/// <summary>FileStorageService to a local folder and to the S3 stand-in, and EmailService to the SMTP stand-in.</summary>
	public class StorageTests
	{
		/// <summary>
		/// Files go under a yyyy/MM/dd folder for the current day.
		/// </summary>
		static readonly string day = DateTime.Now.ToString("yyyy/MM/dd") + "/";

		/// <summary>
		/// Builds a new instance through the framework factory, so changing its drive or password
		/// leaves the shared one untouched.
		/// </summary>
		static T create<T>() => (T)AllelorServiceFactory.builder(Hosts.framework.Services, typeof(T));

		[Fact]
		public async Task saveToLocalFolder()
		{
			var storage = Hosts.get<FileStorageService>();
			string root = Hosts.get<IWebHostEnvironment>().ContentRootPath;

			string random = await storage.save(Hosts.upload("notes.txt", "random"), true);
			// A random name is a 36-character GUID that keeps the original extension.
			Assert.Matches("^/uploads/" + day + "[0-9a-f-]{36}\\.txt$", random);
			Assert.Equal("random", File.ReadAllText(Path.Combine(root, random.TrimStart('/'))));

			// The directory part "../dir/" is dropped, so the file still lands in the day's
			// uploads folder.
			string kept = await storage.save(Hosts.upload("../dir/kept.txt", "kept"), false);
			Assert.Equal("/uploads/" + day + "kept.txt", kept);
			Assert.Equal("kept", File.ReadAllText(Path.Combine(root, kept.TrimStart('/'))));

			// The extension keeps its case, and an upper-case allowed one is accepted.
			Assert.EndsWith(".JPG", await storage.save(Hosts.upload("PHOTO.JPG", "upper"), true));
			foreach (string name in new[] { "run.exe", "page.html" })
			{
				var refused = await Assert.ThrowsAsync<Exception>(() => storage.save(Hosts.upload(name, "x"), true));
				// Executable and HTML uploads are refused with this exception message.
				Assert.Equal("违法上传！", refused.Message);
			}
		}

		[Fact]
		public async Task saveToS3ServedByTheProgram()
		{
			var storage = create<FileStorageService>();
			storage.drive = "s3";
			string name = Guid.NewGuid() + ".txt";
			Assert.Equal("/uploads/" + day + name, await storage.save(Hosts.upload(name, "in the bucket"), false));

			// The program serves the S3 object under /api/res/s3/ with the same relative path.
			var response = await Hosts.program.CreateClient().GetAsync("/api/res/s3/uploads/" + day + name);
			Assert.Equal("in the bucket", await response.Content.ReadAsStringAsync());
			// The content type follows the .txt extension.
			Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
		}

		[Fact]
		public void sendMailOverTls()
		{
			string subject = "Report " + Guid.NewGuid();
			Hosts.get<EmailService>().send(new List<string> { "one@allelor.test", "two@allelor.test" }, subject, "<p>Hello <b>both</b></p>", new() { Hosts.upload("report.txt", "attached") });

			string mail = Directory.GetFiles(Path.Combine(Hosts.root, "stubs", "smtp", "mail")).Select(File.ReadAllText).Single(text => text.Contains(subject));
			Assert.Contains("From: Allelor <sender@allelor.test>", mail);
			Assert.Contains("one@allelor.test", mail);
			Assert.Contains("two@allelor.test", mail);
			Assert.Contains("<p>Hello <b>both</b></p>", mail);
			Assert.Contains("filename=report.txt", mail);

			var wrong = create<EmailService>();
			wrong.defaultSenderPassword = "wrong";
			// A wrong sender password fails at SMTP login with MailKit's AuthenticationException.
			Assert.ThrowsAny<MailKit.Security.AuthenticationException>(() => wrong.send("one@allelor.test", "refused", "no"));
		}
	}
}
