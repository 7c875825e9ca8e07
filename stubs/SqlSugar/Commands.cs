// Stand-in for the SqlSugar ORM's insert, update and delete builders, on rows given as
// dictionaries or as objects whose public properties are the columns.
using System.Collections;
using System.Dynamic;
using Dapper;

namespace SqlSugar
{
	static class Rows
	{
		public static List<Dictionary<string, object>> of(object data)
		{
			if (data is IDictionary<string, object> row) return new List<Dictionary<string, object>> { new Dictionary<string, object>(row) };
			if (data is IEnumerable list && data is not string) return list.Cast<object>().SelectMany(of).ToList();
			return new List<Dictionary<string, object>> { data.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(data)) };
		}

		public static DynamicParameters parameters(object parameters)
		{
			return parameters == null ? null : new DynamicParameters(parameters);
		}

		public static ExpandoObject toExpando(IDictionary<string, object> row)
		{
			IDictionary<string, object> result = new ExpandoObject();
			foreach (var item in row) result[item.Key] = item.Value;
			return (ExpandoObject)result;
		}

		public static string column(string name) => "`" + name.Replace("`", "``") + "`";
	}

	public class Insertable
	{
		readonly SqlSugarScope scope;
		readonly List<Dictionary<string, object>> rows;
		string table;
		internal Insertable(SqlSugarScope scope, List<Dictionary<string, object>> rows)
		{
			this.scope = scope;
			this.rows = rows;
		}

		/// <summary>
		/// Without AS the table here stays null and the SQL has no table name, whereas SqlSugar
		/// takes the table from the entity type's mapping when given an object.
		/// </summary>
		public Insertable AS(string tableName)
		{
			table = tableName;
			return this;
		}

		string toSql(Dictionary<string, object> row)
		{
			return "INSERT INTO " + table + " (" + string.Join(",", row.Keys.Select(Rows.column)) + ") VALUES (" + string.Join(",", row.Keys.Select(k => "@" + k)) + ")";
		}

		public int ExecuteCommand()
		{
			return rows.Sum(row => scope.Ado.ExecuteCommand(toSql(row), row));
		}

		/// <summary>Inserts the one row and returns its new identity.</summary>
		public long ExecuteReturnBigIdentity()
		{
			string sql = toSql(rows[0]) + "; SELECT LAST_INSERT_ID()";
			return scope.run(sql, (c, t) => c.ExecuteScalar<long>(sql, Rows.parameters(rows[0]), t));
		}
	}

	public class Updateable
	{
		readonly SqlSugarScope scope;
		readonly List<Dictionary<string, object>> rows;
		string table;
		string[] whereColumns;
		string where;
		object whereParameters;
		internal Updateable(SqlSugarScope scope, List<Dictionary<string, object>> rows)
		{
			this.scope = scope;
			this.rows = rows;
		}

		public Updateable AS(string tableName)
		{
			table = tableName;
			return this;
		}

		public Updateable WhereColumns(params string[] columns)
		{
			whereColumns = columns;
			return this;
		}

		public Updateable Where(string whereExpression, object parameters = null)
		{
			where = whereExpression;
			whereParameters = parameters;
			return this;
		}

		/// <summary>Writes the columns other than the where columns, matching rows on those; else on the where expression; else on the table's primary key.</summary>
		public int ExecuteCommand()
		{
			var keys = whereColumns ?? (where != null ? new string[0] : scope.Ado.SqlQuery<string>("SELECT COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table AND CONSTRAINT_NAME = 'PRIMARY' ORDER BY ORDINAL_POSITION", new { table }).ToArray());
			string condition = keys.Length > 0 ? string.Join(" AND ", keys.Select(k => Rows.column(k) + "=@" + k)) : where;
			return rows.Sum(row =>
			{
				var parameters = new DynamicParameters(row);
				parameters.AddDynamicParams(whereParameters);
				return scope.Ado.ExecuteCommand("UPDATE " + table + " SET " + string.Join(",", row.Keys.Except(keys).Select(k => Rows.column(k) + "=@" + k)) + " WHERE " + condition, parameters);
			});
		}
	}

	public class Deleteable
	{
		readonly SqlSugarScope scope;
		string table;
		string where;
		object parameters;
		internal Deleteable(SqlSugarScope scope)
		{
			this.scope = scope;
		}

		public Deleteable AS(string tableName)
		{
			table = tableName;
			return this;
		}

		public Deleteable Where(string whereExpression, object parameters = null)
		{
			where = whereExpression;
			this.parameters = parameters;
			return this;
		}

		public int ExecuteCommand()
		{
			return scope.Ado.ExecuteCommand("DELETE FROM " + table + (where == null ? "" : " WHERE " + where), parameters);
		}
	}
}
