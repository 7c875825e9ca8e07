/*
 * Wraps one SqlSugarScope, configured from settings for connection URL, database type and
 * auto-close. It exposes raw SQL queries, paging, dictionary-based inserts and updates, and
 * explicit transactions. Every raw SQL call first passes through getFormatSql, which adapts
 * MySQL-style syntax when the type is sqlServer. Inserts and updates go straight to SqlSugar by
 * table name. Rows come back either as typed lists or as dictionaries copied from ExpandoObject
 * results. Transaction calls act on the shared scope, so each begin must be paired with a commit
 * or a rollback.
 */
using Allelor.Core.Ioc;
using Microsoft.Extensions.Logging;
using SqlSugar;
using System.Dynamic;
using System.Text.RegularExpressions;

namespace Allelor.Core.Services
{
    [AllelorComponent()]
    public class DbService
    {
        public DbService([AllelorSettingValue("allelor:db:url")] string url, [AllelorSettingValue("allelor:db:type")] string type, [AllelorSettingValue("allelor:db:autoCloseDbConnection")] bool autoCloseDbConnection = true)
        {
            // The raw setting string is kept because getFormatSql and the paging methods compare
            // against it exactly.
            dbType = type;
            sugarClient = new SqlSugarScope(new ConnectionConfig()
            {
                ConnectionString = url,
                DbType = this.getDbType(dbType),
                IsAutoCloseConnection = autoCloseDbConnection
            },
            db =>
            {
                // The handler reads the logger only when an error occurs; the logger is
                // property-injected after construction, so it must be set before the first failing
                // query.
                db.Aop.OnError = (exp) =>//SQL报错
                {
                    this.logger.LogError("ERROR SQL : " + exp.Sql);
                };
            });

        }
        /// <summary>
        /// Matching is case-sensitive. "SqlServer", an unknown value or null all fall back to
        /// MySql, and getFormatSql then skips its SQL Server rewriting as well.
        /// </summary>
        private DbType getDbType(string type)
        {
            DbType result = DbType.MySql;
            switch (type)
            {
                case "mysql":
                    result = DbType.MySql;
                    break;
                case "sqlServer":
                    result = DbType.SqlServer;
                    break;
                case "sqlite":
                    result = DbType.Sqlite;
                    break;
                case "dm":
                    result = DbType.Dm;
                    break;
                case "oracle":
                    result = DbType.Oracle;
                    break;
                case "postgreSQL":
                    result = DbType.PostgreSQL;
                    break;
                case "kdbndp":
                    result = DbType.Kdbndp;
                    break;
                case "oscar":
                    result = DbType.Oscar;
                    break;
                default:
                    break;
            }
            return result;
        }
        
        private string getFormatSql(string sql)
        {

            if (dbType == "sqlServer")
            {
                // Backtick-quoted names without whitespace become bracketed, e.g. `order`.`id`
                // becomes [order].[id]. A backticked name that contains a space is left unchanged.
                sql = new Regex(@"`([\S]+?)`").Replace(sql, "[$1]");
                // IFNULL in any letter case, with optional spaces before the parenthesis, becomes
                // ISNULL(, e.g. ifnull (a,0) becomes ISNULL(a,0).
                sql = new Regex(@"IFNULL[\s]*\(", RegexOptions.IgnoreCase).Replace(sql, "ISNULL(");
            }
            return sql;
        }

        public List<T> query<T>(string sql, object paramters = null)
        {
            return this.sugarClient.Ado.SqlQuery<T>(getFormatSql(sql), paramters);


        }
        public List<Dictionary<string, object>> query(string sql, object paramters = null)
        {
          
           // Each ExpandoObject row is turned into a dictionary keyed by column name.
           return this.sugarClient.SqlQueryable<ExpandoObject>(getFormatSql(sql)).AddParameters(paramters).ToDictionaryList();
        }

        /// <summary>
        /// Rewrites only the first whole word "select", case-insensitively, with its DISTINCT if
        /// any, to "SELECT TOP 100 PERCENT", because SQL Server rejects ORDER BY in a subquery
        /// without TOP, and paging wraps the SQL as one.
        /// totalRecCount receives the unpaged row count.
        /// </summary>
        public List<Dictionary<string, object>> queryPageList(string sql,int pageNo,int pageRecCount,ref int totalRecCount, object paramters = null)
        {
            if (this.dbType == "sqlServer")
            {
                sql = new Regex(@"\bselect(\s+distinct)?\b", RegexOptions.IgnoreCase).Replace(sql, "SELECT$1 TOP 100 PERCENT", 1);
            }
            return  this.sugarClient.SqlQueryable<ExpandoObject>(getFormatSql(sql)).AddParameters(paramters).ToPageList(pageNo, pageRecCount,ref totalRecCount).Select(item => new Dictionary<string, object>(item)).ToList();

        }
        /// <summary>
        /// Applies the same TOP 100 PERCENT rewrite as the overload above but does not return the
        /// total count.
        /// </summary>
        public List<Dictionary<string, object>> queryPageList(string sql, int pageNo, int pageRecCount, object paramters = null)
        {
            if (this.dbType == "sqlServer")
            {
                sql = new Regex(@"\bselect(\s+distinct)?\b", RegexOptions.IgnoreCase).Replace(sql, "SELECT$1 TOP 100 PERCENT", 1);
            }
            return this.sugarClient.SqlQueryable<ExpandoObject>(getFormatSql(sql)).AddParameters(paramters).ToPageList(pageNo, pageRecCount).Select(item => new Dictionary<string, object>(item)).ToList();

        }

        public T queryFirst<T>(string sql, object paramters = null)
        {
            return this.sugarClient.Ado.SqlQuerySingle<T>(getFormatSql(sql), paramters);


        }
        public Dictionary<string, object> queryFirst(string sql, object paramters = null)
        {
            // When no row matches, this returns null rather than an empty dictionary.
            var result = this.sugarClient.SqlQueryable<ExpandoObject>(getFormatSql(sql)).AddParameters(paramters).First();
            return result != null ? new Dictionary<string, object>(result) : null;
        }
        public string? getValueByString(string sql, object paramters=null)
        {
            return this.sugarClient.Ado.GetString(getFormatSql(sql), paramters);
        }
        public int execute(string sql, object paramters = null)
        {
            return this.sugarClient.Ado.ExecuteCommand(getFormatSql(sql), paramters);
        }
        public long insert(string tableName, Dictionary<string, object> data)
        {

            // Returns the identity value generated for the new row, widened to long.
            return sugarClient.Insertable(data).AS(tableName).ExecuteReturnBigIdentity();
        }
        public void insert(string tableName, List<Dictionary<string, object>> dataList)
        {
             sugarClient.Insertable(dataList).AS(tableName).ExecuteCommand();
        }
        public long update(string tableName,object data, string field)
        {
            // The columns named in field(s) select which rows to update; the call returns the
            // number of affected rows. The overloads below differ only in the shape of the data
            // and in how many key columns they take.
            return sugarClient.Updateable(data).AS(tableName).WhereColumns(field).ExecuteCommand();
        }
        public long update(string tableName, object data, params string[] fields)
        {
            return sugarClient.Updateable(data).AS(tableName).WhereColumns(fields).ExecuteCommand();
        }
        public long update(string tableName, Dictionary<string, object> data, string field)
        {
            return sugarClient.Updateable(data).AS(tableName).WhereColumns(field).ExecuteCommand();
        }
        public long update(string tableName, Dictionary<string, object> data, params string[] fields)
        {
            return sugarClient.Updateable(data).AS(tableName).WhereColumns(fields).ExecuteCommand();
        }
        public void update(string tableName, List<Dictionary<string, object>> dataList,string field)
        {
            sugarClient.Updateable(dataList).AS(tableName).WhereColumns(field).ExecuteCommand();
        }
        public void update(string tableName, List<Dictionary<string, object>> dataList, params string[] fields)
        {
            sugarClient.Updateable(dataList).AS(tableName).WhereColumns(fields).ExecuteCommand();
        }
        /// <summary>
        /// 开始事务
        /// </summary>
        public void beginTransaction()
        {
            this.sugarClient.Ado.BeginTran();
        }
        /// <summary>
        /// 提交事务
        /// </summary>
        public void commitTransaction()
        {
            this.sugarClient.Ado.CommitTran();
        }
        /// <summary>
        /// 回滚事务
        /// </summary>
        public void rollBackTransaction()
        {
            this.sugarClient.Ado.RollbackTran();
        }
        /// <summary>
        /// Public so that other code can issue SqlSugar calls on the same configured scope.
        /// </summary>
        public SqlSugarScope sugarClient;
        [AllelorInject()]
        public ILogger<DbService> logger { get; set; }
        public string database
        {
            // Reads the database name from the scope's current connection.
            get => sugarClient.Ado.Connection.Database;
          
        }
        public string dbType
        {
            get;set;
        }

    }
}
