/*
 * Tests DbService and DbClient against a live MariaDB table. xUnit makes a new DbTests for every
 * test, so the constructor drops and recreates t_item each time. AUTO_INCREMENT ids therefore
 * restart at 1, and the asserted ids and every ORDER BY id result depend on that. The DbService is
 * the shared host's instance, so a test that swaps its logger must put it back in finally.
 */
using Allelor.Core.Services;
using Allelor.Core.Support.Db;
using Microsoft.Extensions.Logging;
using SqlSugar;
using Xunit;

namespace Allelor.Tests
{
	/// <summary>DbService and DbClient against MariaDB, on a table made anew for each test.</summary>
	public class DbTests
	{
		/// <summary>
		/// One instance for the whole host, so any state changed on it outlives this test.
		/// </summary>
		readonly DbService db = Hosts.get<DbService>();

		public DbTests()
		{
			db.execute("DROP TABLE IF EXISTS t_item");
			db.execute("CREATE TABLE t_item (id BIGINT PRIMARY KEY AUTO_INCREMENT, code VARCHAR(20), kind INT, name VARCHAR(50))");
		}

		/// <summary>
		/// Keys are column names, so the dictionary is one row for insert and update.
		/// </summary>
		static Dictionary<string, object> row(string code, int kind, string name) => new() { ["code"] = code, ["kind"] = kind, ["name"] = name };

		/// <summary>
		/// Reads one named field from every row, in the SQL's order.
		/// </summary>
		List<object> column(string sql, string name = "code") => db.query(sql).Select(r => r[name]).ToList();

		[Fact]
		public void dbServiceQueriesAndWrites()
		{
			// The first row in a freshly created table, so the identity returned is 1.
			long id = db.insert("t_item", row("a", 1, "first"));
			// A list inserts one row per entry; b and c get ids 2 and 3.
			db.insert("t_item", new List<Dictionary<string, object>> { row("b", 1, "second"), row("c", 2, "third") });
			Assert.Equal(1, id);
			// Rows a and b have kind 1, so 2 rows change, to "first!" and "second!".
			Assert.Equal(2, db.execute("UPDATE t_item SET name = CONCAT(name, '!') WHERE kind = @kind", new { kind = 1 }));
			Assert.Equal(new[] { "b" }, db.query("SELECT code FROM t_item WHERE name = @name", new { name = "second!" }).Select(r => r["code"]));
			// Parameters can be a dictionary as well as an anonymous object; ids 1 and 2 are a and
			// b.
			Assert.Equal(new[] { 1L, 2L }, db.query<long>("SELECT id FROM t_item WHERE kind = @kind ORDER BY id", new Dictionary<string, object> { ["kind"] = 1 }));
			Assert.Equal("first!", db.queryFirst<string>("SELECT name FROM t_item WHERE id = @id", new { id }));
			Assert.Equal("third", db.queryFirst("SELECT name FROM t_item WHERE code = @code", new { code = "c" })["name"]);
			// Id 0 is never issued by AUTO_INCREMENT, so no row matches and queryFirst gives null
			// rather than throwing.
			Assert.Null(db.queryFirst("SELECT name FROM t_item WHERE id = 0"));
			// The scalar comes back as text, "3" for the three rows.
			Assert.Equal("3", db.getValueByString("SELECT COUNT(*) FROM t_item"));

			int total = 0;
			// Pages are 1-based: the matches ordered DESC are c, b, a, so page 2 of size 2 holds
			// only a, while total counts all 3.
			var page = db.queryPageList("SELECT code FROM t_item WHERE kind > @kind ORDER BY code DESC", 2, 2, ref total, new { kind = 0 });
			Assert.Equal((3, "a"), (total, page.Single()["code"]));
			// The overload without ref total still pages: page 1 of size 2 is c, b.
			Assert.Equal(new[] { "c", "b" }, db.queryPageList("SELECT code FROM t_item ORDER BY code DESC", 1, 2).Select(r => r["code"]));
		}

		[Fact]
		public void dbServiceUpdatesByFields()
		{
			db.insert("t_item", new List<Dictionary<string, object>> { row("a", 1, ""), row("b", 1, ""), row("b", 2, ""), row("c", 1, "") });
			// Matches on code only; kind is absent from the object, so it is left as it was.
			Assert.Equal(1, db.update("t_item", new { code = "a", name = "by code" }, "code"));
			// Matching on code and kind picks (b, 2) alone, and the other b keeps its empty name.
			Assert.Equal(1, db.update("t_item", row("b", 2, "by two"), "code", "kind"));
			// A list is updated row by row on the same match columns.
			db.update("t_item", new List<Dictionary<string, object>> { new() { ["code"] = "c", ["name"] = "listed" } }, "code");
			// By id the rows are a, b, b(2), c; the second b was never matched.
			Assert.Equal(new[] { "by code", "", "by two", "listed" }, column("SELECT name FROM t_item ORDER BY id", "name"));
		}

		[Fact]
		public void dbServiceTransactionsAndErrors()
		{
			db.beginTransaction();
			db.execute("INSERT INTO t_item (code) VALUES ('kept')");
			db.commitTransaction();
			db.beginTransaction();
			db.execute("INSERT INTO t_item (code) VALUES ('dropped')");
			// The uncommitted row is visible, so queries inside a transaction run on that
			// transaction's connection.
			Assert.Equal(2, db.query("SELECT code FROM t_item").Count);
			db.rollBackTransaction();
			// The rollback discards "dropped" and keeps the committed "kept".
			Assert.Equal(new[] { "kept" }, column("SELECT code FROM t_item"));
			// The database name read from the connection settings.
			Assert.Equal("allelor", db.database);

			var logger = db.logger;
			var captured = new CapturedLogger();
			db.logger = captured;
			try
			{
				// A failing statement throws SqlSugarException carrying the SQL text.
				var error = Assert.Throws<SqlSugarException>(() => db.execute("SELECT * FROM no_such_table"));
				Assert.Equal("SELECT * FROM no_such_table", error.Sql);
				// The error is also logged exactly once, with that SQL in the message.
				Assert.Equal(new[] { "ERROR SQL : SELECT * FROM no_such_table" }, captured.messages);
			}
			finally
			{
				db.logger = logger;
			}
		}

		[Fact]
		public void dbClientBuildsQueries()
		{
			// A new DbClient for each chain, so a select, where or order from one query never
			// carries into the next; "i" is the table alias.
			DbClient table() => new DbClient(db.sugarClient, "t_item", "i");
			foreach (var item in new[] { row("a", 1, "x"), row("b", 2, "y"), row("c", 2, "z") }) table().insert(item);

			// DbColumn with a second argument gives the column an alias, so the row key is "c"
			// instead of "code".
			var query = table().select(new List<DbColumn> { new("i.code", "c"), new("i.name") }).where("i.kind = @kind", new { kind = 2 }).orderBy("i.code");
			// Kind 2 holds b and c; orderBy with only a column puts c first, so it sorts
			// descending.
			Assert.Equal(new[] { "c:z", "b:y" }, query.get().Select(r => r["c"] + ":" + r["name"]));
			// Page 2 of size 1 over c, b is b.
			Assert.Equal("b", query.toPageList(2, 1).Single()["c"]);
			Assert.Equal("c", query.first()["c"]);
			// With "asc" given explicitly the smallest code, a, comes first.
			Assert.Equal("a", table().select("code").orderBy("code", "asc").first()["code"]);
			Assert.Null(table().where("kind = @kind", new { kind = 9 }).first());

			// With no where, the row's id picks the row, so only id 1 changes.
			Assert.Equal(1, table().update(new Dictionary<string, object> { ["id"] = 1, ["name"] = "changed" }));
			// A where clause matches every kind 2 row, so both b and c are renamed.
			Assert.Equal(2, table().where("kind = @kind", new { kind = 2 }).update(new Dictionary<string, object> { ["name"] = "z" }));
			Assert.Equal(1, table().where("code = @code", new { code = "b" }).delete());
			// a is renamed and c keeps "z" after b is deleted.
			Assert.Equal(new[] { "changed", "z" }, column("SELECT name FROM t_item ORDER BY id", "name"));
		}

		class CapturedLogger : ILogger<DbService>
		{
			public List<string> messages = new();
			public IDisposable BeginScope<TState>(TState state) => null;
			public bool IsEnabled(LogLevel logLevel) => true;
			public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
			{
				// Stores the formatted text, so the test compares exactly what would be written.
				messages.Add(formatter(state, exception));
			}
		}
	}
}
