// Stand-in for the SqlSugar ORM's queries: a raw SQL or a table, with select, where, order and paging.
using System.Dynamic;
using Dapper;

namespace SqlSugar
{
	public class SelectModel
	{
		public string FiledName { get; set; }
		public string AsName { get; set; }
	}

	public interface ISugarQueryable<T>
	{
		ISugarQueryable<T> AddParameters(object parameters);
		ISugarQueryable<T> Select(string selectExpression);
		ISugarQueryable<T> Select(List<SelectModel> selectModels);
		ISugarQueryable<T> Where(string whereExpression, object parameters = null);
		ISugarQueryable<T> OrderBy(string orderByExpression);
		List<Dictionary<string, object>> ToDictionaryList();
		T First();
		List<T> ToPageList(int pageNumber, int pageSize);
		List<T> ToPageList(int pageNumber, int pageSize, ref int totalNumber);
	}

	class SugarQueryable : ISugarQueryable<ExpandoObject>
	{
		readonly SqlSugarScope scope;
		readonly string sql;
		readonly string table;
		string select = "*";
		string where;
		string orderBy;
		readonly DynamicParameters parameters = new DynamicParameters();

		/// <summary>A raw SQL: a page appends its LIMIT (a derived table would lose the SQL's ORDER BY on MariaDB), a count wraps it.</summary>
		public SugarQueryable(SqlSugarScope scope, string sql)
		{
			this.scope = scope;
			this.sql = sql;
		}

		public SugarQueryable(SqlSugarScope scope, string tableName, string shortName)
		{
			this.scope = scope;
			table = (tableName + " " + shortName).Trim();
		}

		public ISugarQueryable<ExpandoObject> AddParameters(object parameters)
		{
			if (parameters != null) this.parameters.AddDynamicParams(Rows.parameters(parameters));
			return this;
		}

		public ISugarQueryable<ExpandoObject> Select(string selectExpression)
		{
			select = selectExpression;
			return this;
		}

		public ISugarQueryable<ExpandoObject> Select(List<SelectModel> selectModels)
		{
			return Select(string.Join(",", selectModels.Select(m => string.IsNullOrEmpty(m.AsName) ? m.FiledName : m.FiledName + " AS " + m.AsName)));
		}

		public ISugarQueryable<ExpandoObject> Where(string whereExpression, object parameters = null)
		{
			where = where == null ? whereExpression : "(" + where + ") AND (" + whereExpression + ")";
			return AddParameters(parameters);
		}

		public ISugarQueryable<ExpandoObject> OrderBy(string orderByExpression)
		{
			orderBy = orderBy == null ? orderByExpression : orderBy + "," + orderByExpression;
			return this;
		}

		string toSql(string limit = "")
		{
			// On a raw SQL the Select, Where and OrderBy set on this queryable are dropped and
			// only their parameters are kept, whereas SqlSugar wraps the SQL in a derived table
			// and applies them around it.
			if (sql != null)
			{
				return sql + limit;
			}
			return "SELECT " + select + " FROM " + table + (where == null ? "" : " WHERE " + where) + (orderBy == null ? "" : " ORDER BY " + orderBy) + limit;
		}

		List<ExpandoObject> query(string sql)
		{
			return scope.run(sql, (c, t) => c.Query(sql, parameters, t).Select(row => Rows.toExpando((IDictionary<string, object>)row)).ToList());
		}

		public List<Dictionary<string, object>> ToDictionaryList()
		{
			return query(toSql()).Select(row => new Dictionary<string, object>(row)).ToList();
		}

		public ExpandoObject First()
		{
			return query(toSql(" LIMIT 1")).FirstOrDefault();
		}

		/// <summary>pageNumber is 1-based.</summary>
		public List<ExpandoObject> ToPageList(int pageNumber, int pageSize)
		{
			return query(toSql(" LIMIT " + (Math.Max(pageNumber, 1) - 1) * pageSize + "," + pageSize));
		}

		public List<ExpandoObject> ToPageList(int pageNumber, int pageSize, ref int totalNumber)
		{
			string countSql = "SELECT COUNT(1) FROM (" + toSql() + ") sugar_c";
			totalNumber = scope.run(countSql, (c, t) => c.ExecuteScalar<int>(countSql, parameters, t));
			return ToPageList(pageNumber, pageSize);
		}
	}
}
