// Stand-in for the SqlSugar ORM, which NuGet does not serve here: only the members that
// Allelor.Core calls, doing the work against MySQL/MariaDB through MySqlConnector and Dapper.
using System.Data.Common;
using Dapper;
using MySqlConnector;

namespace SqlSugar
{
	public enum DbType
	{
		MySql, SqlServer, Sqlite, Dm, Oracle, PostgreSQL, Kdbndp, Oscar
	}

	public class ConnectionConfig
	{
		public string ConnectionString { get; set; }
		public DbType DbType { get; set; }
		/// <summary>Kept for the callers; the stand-in takes a pooled connection for each command either way.</summary>
		public bool IsAutoCloseConnection { get; set; }
	}

	public class SqlSugarException : Exception
	{
		public SqlSugarException(string message, string sql, Exception inner) : base(message, inner)
		{
			Sql = sql;
		}
		public string Sql { get; }
	}

	public class AopProvider
	{
		public Action<SqlSugarException> OnError { get; set; }
	}

	public class SqlSugarScope
	{
		readonly ConnectionConfig config;
		readonly AsyncLocal<MySqlTransaction> transaction = new AsyncLocal<MySqlTransaction>();

		public SqlSugarScope(ConnectionConfig config, Action<SqlSugarScope> configAction = null)
		{
			// Only MySql is accepted here, unlike SqlSugar, which also serves the other listed
			// database types.
			if (config.DbType != DbType.MySql)
			{
				throw new NotSupportedException("The SqlSugar stand-in supports MySql only, not " + config.DbType);
			}
			this.config = config;
			Ado = new AdoProvider(this);
			configAction?.Invoke(this);
		}

		public AopProvider Aop { get; } = new AopProvider();
		public AdoProvider Ado { get; }

		/// <summary>Runs a command on the open transaction, or on a new connection; a failure goes to Aop.OnError, then is thrown.</summary>
		internal T run<T>(string sql, Func<DbConnection, DbTransaction, T> command)
		{
			try
			{
				var tran = transaction.Value;
				if (tran != null)
				{
					return command(tran.Connection, tran);
				}
				using var connection = new MySqlConnection(config.ConnectionString);
				connection.Open();
				return command(connection, null);
			}
			catch (DbException e)
			{
				var error = new SqlSugarException(e.Message, sql, e);
				Aop.OnError?.Invoke(error);
				throw error;
			}
		}

		internal DbConnection connection => transaction.Value?.Connection ?? new MySqlConnection(config.ConnectionString);

		internal void beginTran()
		{
			var connection = new MySqlConnection(config.ConnectionString);
			connection.Open();
			transaction.Value = connection.BeginTransaction();
		}

		internal void endTran(bool commit)
		{
			var tran = transaction.Value;
			transaction.Value = null;
			using var connection = tran.Connection;
			if (commit) tran.Commit(); else tran.Rollback();
		}

		/// <summary>
		/// T is ignored and rows always come back as ExpandoObject, unlike SqlSugar, whose
		/// SqlQueryable&lt;T&gt; gives a queryable of T.
		/// </summary>
		public ISugarQueryable<System.Dynamic.ExpandoObject> SqlQueryable<T>(string sql)
		{
			return new SugarQueryable(this, sql);
		}

		public ISugarQueryable<System.Dynamic.ExpandoObject> Queryable(string tableName, string shortName)
		{
			return new SugarQueryable(this, tableName, shortName);
		}

		public Insertable Insertable(object data)
		{
			return new Insertable(this, Rows.of(data));
		}

		public Updateable Updateable(object data)
		{
			return new Updateable(this, Rows.of(data));
		}

		/// <summary>
		/// T is ignored here, so the table comes only from AS, whereas SqlSugar takes it from T's
		/// mapping.
		/// </summary>
		public Deleteable Deleteable<T>() where T : class, new()
		{
			return new Deleteable(this);
		}
	}

	public class AdoProvider
	{
		readonly SqlSugarScope scope;
		internal AdoProvider(SqlSugarScope scope)
		{
			this.scope = scope;
		}

		public DbConnection Connection => scope.connection;

		public List<T> SqlQuery<T>(string sql, object parameters = null)
		{
			return scope.run(sql, (c, t) => c.Query<T>(sql, Rows.parameters(parameters), t).ToList());
		}

		public T SqlQuerySingle<T>(string sql, object parameters = null)
		{
			return scope.run(sql, (c, t) => c.QueryFirstOrDefault<T>(sql, Rows.parameters(parameters), t));
		}

		public string GetString(string sql, object parameters = null)
		{
			return scope.run(sql, (c, t) => c.ExecuteScalar(sql, Rows.parameters(parameters), t)?.ToString());
		}

		public int ExecuteCommand(string sql, object parameters = null)
		{
			return scope.run(sql, (c, t) => c.Execute(sql, Rows.parameters(parameters), t));
		}

		public void BeginTran() => scope.beginTran();
		public void CommitTran() => scope.endTran(true);
		public void RollbackTran() => scope.endTran(false);
	}
}
