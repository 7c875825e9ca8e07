/*
 * Tests the services that need no running server, resolved from the shared host, and the helper
 * extensions. Sign, JWT and encryption checks are round trips or fixed outputs, so a change to an
 * algorithm or key handling shows here. Both caches go through one local check so that they meet
 * the same timing rules. The last part covers result dictionaries, tree building, SQL assembly,
 * string and JSON helpers, attribute reading, client address lookup and console logging.
 */
using System.Net;
using System.Security.Claims;
using Allelor.Core.Ioc;
using Allelor.Core.Logger;
using Allelor.Core.Services;
using Allelor.Core.Support;
using Allelor.Core.Support.Security;
using Allelor.Core.Support.Tree;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Allelor.Tests
{
	/// <summary>The services that need no server, got through the IoC, and the utilities.</summary>
	public class ServiceTests
	{
		[Fact]
		public void signServiceCreatesAndVerifies()
		{
			var sign = Hosts.get<SignService>();
			// The fixed digest pins the output for mixed-case keys, an empty value and a sign
			// entry, so any change in how these are treated fails here.
			Assert.Equal("3083273a40c65046ee313c2da76b1bbe", sign.create(new() { ["a"] = "1", ["B"] = "2", ["empty"] = "", ["sign"] = "x" }));

			string now = DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString();
			string old = DateTimeOffset.Now.AddHours(-1).ToUnixTimeMilliseconds().ToString();
			// Builds a request signed over a and timestamp, with the sign added after.
			Dictionary<string, string> signed(string timestamp) => new() { ["a"] = "1", ["timestamp"] = timestamp, ["sign"] = sign.create(new() { ["a"] = "1", ["timestamp"] = timestamp }) };
			var wrong = signed(now);
			wrong["a"] = "2";
			// fullVerify gives 0 for a good request, 1 for a bad sign, 2 for an old timestamp, 3
			// with no timestamp and 4 with no sign.
			Assert.Equal((true, 0), sign.fullVerify(signed(now)));
			Assert.Equal((false, 1), sign.fullVerify(wrong));
			Assert.Equal((false, 2), sign.fullVerify(signed(old)));
			Assert.Equal((false, 3), sign.fullVerify(new() { ["sign"] = "x" }));
			Assert.Equal((false, 4), sign.fullVerify(new() { ["timestamp"] = now }));
			Assert.True(sign.verify(signed(now)));
			Assert.False(sign.verify(wrong));
			// A SignService made with new has none of the host's settings, and create throws.
			Assert.ThrowsAny<Exception>(() => new SignService().create(new() { ["a"] = "1" }));
		}

		[Fact]
		public void jwtServiceReadsItsOwnTokens()
		{
			var jwt = Hosts.get<JwtService>();
			var claims = new[] { new Claim("user", "42") };
			Assert.Equal("42", jwt.readToken(jwt.createToken(claims)).FindFirst("user").Value);

			// Same issuer and audience but another key; the next line keeps the key and changes
			// the audience.
			var otherKey = new JwtService { key = "another-signing-key-of-enough-length-000", issuer = jwt.issuer, audience = jwt.audience };
			var otherAudience = new JwtService { key = jwt.key, issuer = jwt.issuer, audience = "someone else" };
			foreach (var other in new[] { otherKey, otherAudience })
			{
				// A token from either is refused with the message "invalid token".
				Assert.Equal("invalid token", Assert.ThrowsAny<Exception>(() => jwt.readToken(other.createToken(claims))).Message);
			}
			// A JwtService with no key or settings cannot create a token.
			Assert.ThrowsAny<Exception>(() => new JwtService().createToken(claims));
		}

		[Fact]
		public void dataSafetyServiceRoundTrips()
		{
			var safety = Hosts.get<DataSafetyService>();
			// Non-ASCII text survives the default secret.
			Assert.Equal("秘密 value", safety.decrypt(safety.encrypt("秘密 value")));
			Assert.Equal("v", safety.decrypt(safety.encrypt("v", "short"), "short"));
			// Both secrets decrypt the same, so only the first 24 characters of a longer secret
			// count.
			Assert.Equal("v", safety.decrypt(safety.encrypt("v", "a secret of over sixteen characters"), "a secret of over sixteen"));
			// Two encryptions of one value differ, so ciphertexts cannot be compared; decrypt them
			// instead.
			Assert.NotEqual(safety.encrypt("v"), safety.encrypt("v"));
			Assert.ThrowsAny<Exception>(() => safety.decrypt(safety.encrypt("v", "right"), "wrong"));
			// The default secret is not "allelor", so its ciphertext fails under that secret.
			Assert.ThrowsAny<Exception>(() => safety.decrypt(safety.encrypt("v"), "allelor"));
		}

		[Fact]
		public void cachesExpire()
		{
			// Lifetimes are in milliseconds: 300 is gone after the 400 ms sleep, 60000 outlives
			// the test.
			void check(Action<string, string, long> set, Func<string, string> get)
			{
				set("short", "a", 300);
				set("long", "b", 60000);
				Assert.Equal("a", get("short"));
				Thread.Sleep(400);
				Assert.Null(get("short"));
				Assert.Equal("b", get("long"));
				Assert.Null(get("never"));
				set("short", "c", 60000);
				Assert.Equal("c", get("short"));
			}
			var cache = Hosts.get<CacheService>();
			var catchService = Hosts.get<CatchService>();
			// The same check runs on both cache services.
			check(cache.set, cache.get<string>);
			check(catchService.set, catchService.get<string>);
		}

		[Fact]
		public void utilities()
		{
			// Success is state "0" with msg "ok" and the value under data; addData adds further
			// keys to that dictionary.
			Assert.Equal(new Dictionary<string, object> { ["state"] = "0", ["msg"] = "ok", ["data"] = 5, ["more"] = 6 }, ApiResult.toSuccess(5).addData("more", 6));
			Assert.Equal(new Dictionary<string, object> { ["state"] = "3", ["msg"] = "bad" }, ApiResult.toFail("3", "bad"));
			// With only a message the fail state defaults to "1".
			Assert.Equal(new Dictionary<string, object> { ["state"] = "1", ["msg"] = "no" }, ApiResult.toFail("no"));

			var rows = new List<Dictionary<string, object>> {
				new() { ["id"] = 1, ["parentId"] = null }, new() { ["id"] = "2", ["parentId"] = 1 },
				new() { ["id"] = 3, ["parentId"] = "2" }, new() { ["id"] = 4, ["parentId"] = 99 }, new() { ["id"] = 5, ["parentId"] = "" } };
			// Ids and parent ids match by value across types, so "2" is a child of 1 and 3 a child
			// of "2"; null and "" make roots 1 and 5, and 4, whose parent 99 is absent, is left
			// out.
			var tree = TreeData.toTreeData(rows);
			Assert.Equal(new object[] { 1, 5 }, tree.Select(node => node["id"]));
			var child = Assert.Single((List<TreeData>)tree[0]["children"]);
			Assert.Equal(3, Assert.Single((List<TreeData>)child["children"])["id"]);

			Assert.Equal("SELECT * FROM t WHERE a=1 ORDER BY b", new SqlBuilder("SELECT * FROM t").setWhere("a=1").setOrderBy("b").toSql());
			// An empty where is left out, not written as "WHERE ".
			Assert.Equal("SELECT * FROM t ORDER BY b", new SqlBuilder("SELECT * FROM t").setWhere("").setOrderBy("b").toSql());

			Assert.Equal("5Lit5paH", "中文".encodeBase64());
			Assert.Equal("中文", "5Lit5paH".decodeBase64());
			// Each separator is dropped and the next letter upper-cased; a trailing separator just
			// vanishes.
			Assert.Equal("userNameId", "user_name_id".toCamel());
			// The third argument upper-cases the first letter too.
			Assert.Equal("UserName", "user-name".toCamel('-', true));
			Assert.Equal("userName", "user_name_".toCamel());
			// Each whole regex match becomes one "#", so "22" gives a single "#".
			Assert.Equal("a#b#", "a1b22".replaceAll("[0-9]+", "#"));
			// Upper-case hex.
			Assert.Equal("900150983CD24FB0D6963F7D28E17F72", "abc".toMd5());

			Assert.Matches("^[0-9a-zA-Z]{20}$", Tools.createRandomString(20));
			// Only the symbol class plus the extra "xy" characters, from the final two arguments.
			Assert.Matches("^[xy!-/:-@\\[-`{-~]{30}$", Tools.createRandomString(30, false, false, false, true, "xy"));
			// With the first flag alone, digits only.
			Assert.Matches("^[0-9]{8}$", Tools.createRandomString(8, true, false, false));

			// Scalars directly in objects become strings ("1", "True"), while array items keep
			// their JSON types (1L) and arrays become List<object>.
			var json = JObject.Parse("{\"a\":1,\"o\":{\"b\":\"x\"},\"l\":[1,{\"c\":true},[2]]}").ToDictionary();
			Assert.Equal("1", json["a"]);
			Assert.Equal("x", ((IDictionary<string, object>)json["o"])["b"]);
			var list = (List<object>)json["l"];
			Assert.Equal(1L, list[0]);
			Assert.Equal("True", ((IDictionary<string, object>)list[1])["c"]);
			Assert.Equal(new List<object> { 2L }, list[2]);

			Assert.Equal(typeof(IGreeter), typeof(Greeter).GetCustomAttributeValue<AllelorService, Type>(attribute => attribute.type));
			// The extra name reads the attribute from that member, here the drive member of
			// FileStorageService.
			Assert.Equal("allelor:storage:drive", typeof(FileStorageService).GetCustomAttributeValue<AllelorSettingValue, string>(attribute => attribute.value, "drive"));
			// A type without the attribute gives null, not an exception.
			Assert.Null(typeof(NamedService).GetCustomAttributeValue<AllelorSettingValue, string>(attribute => attribute.value));
			Assert.Equal("named", typeof(NamedService).GetCustomAttributeValue<AllelorService, string>(attribute => attribute.value));
			// An AllelorService with no scope given is a singleton.
			Assert.Equal("Singleton", typeof(NamedService).GetCustomAttributeValue<AllelorService, string>(attribute => attribute.scope.ToString()));

			string ip(string header, string value, string connection)
			{
				var context = new DefaultHttpContext();
				if (header != null) context.Request.Headers[header] = value;
				context.Connection.RemoteIpAddress = connection == null ? null : IPAddress.Parse(connection);
				return context.Request.getRealRemoteIpAddress();
			}
			// X-Real-IP and X-Forwarded-For win over the connection address.
			Assert.Equal("127.0.0.5", ip("X-Real-IP", "127.0.0.5", "127.0.0.1"));
			Assert.Equal("127.0.0.6", ip("X-Forwarded-For", "127.0.0.6", "127.0.0.1"));
			// An IPv4-mapped IPv6 address is unwrapped to plain IPv4.
			Assert.Equal("127.0.0.7", ip(null, null, "::ffff:127.0.0.7"));
			// With no header and no address the result is "localhost".
			Assert.Equal("localhost", ip(null, null, null));

			var output = new StringWriter();
			var console = Console.Out;
			// Console output is captured to read the logger's line, then put back before the
			// assertion.
			Console.SetOut(output);
			new AllelorLogger().error("failed");
			Console.SetOut(console);
			Assert.Contains("Error: failed" + Environment.NewLine, output.ToString());
		}
	}
}
