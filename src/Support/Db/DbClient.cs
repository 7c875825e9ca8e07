/*
 * Builds single-table queries fluently over a SqlSugarScope. select, where and orderBy record
 * state on the instance and return it for chaining. get, first and toPageList turn that state into
 * a queryable. insert, update and delete act on the same table name, and update and delete apply
 * the stored where expression and its parameters. Columns and orderings accumulate across calls,
 * so a reused instance carries its earlier state into later queries.
 */
using SqlSugar;
using System.Dynamic;

namespace Allelor.Core.Support.Db
{
    public class DbClient
    {
        public SqlSugarScope sugarClient;
        string tableName = "";
        string tableAlias = "";
        List<DbColumn> columns = new List<DbColumn>();
        string selectExpression = "";
        string whereExpression = "";
        object whereParamters = null;
        List<OrderByExpression> orderByExpressions = new List<OrderByExpression>();
        public DbClient(SqlSugarScope sugarClient, string tableName, string tableAlias)
        {
            this.sugarClient = sugarClient;
            this.tableName = tableName;
            this.tableAlias = tableAlias;
        }
        public DbClient select(string selectExpression)
        {
            this.selectExpression = selectExpression;
            return this;
        }
        public DbClient select(List<DbColumn> selectColumns)
        {
            selectColumns.ForEach(item => {
                // Columns are deduplicated by output name, which is the alias if set and the name
                // otherwise. For example, id followed by user_id aliased as id keeps only the
                // first.
                if (!columns.Any(ci=>ci.selectColName==item.selectColName))
                {
                    columns.Add(item);
                }
            });
            return this;
        }
        public DbClient where(string whereExpression, object paramters = null)
        {
            // Each call replaces the previous filter and its parameters; filters are not combined.
            this.whereExpression = whereExpression;
            this.whereParamters = paramters;
            return this;
        }
        /// <summary>
        /// The direction defaults to desc and is appended as raw text after the field name.
        /// </summary>
        public DbClient orderBy(string fieldName, string order = "desc")
        {
            orderByExpressions.Add(new OrderByExpression() { name = fieldName, order = order });
            return this;
        }
        public DbClient orderBy(List<OrderByExpression> orderByExpressions)
        {
            // The parameter shadows the field, so the items are appended to
            // this.orderByExpressions after any existing entries.
            orderByExpressions.ForEach(item => this.orderByExpressions.Add(item));
            return this;
        }
        /// <summary>
        /// Builds a fresh query on each call, so get, first and toPageList all reflect the current
        /// builder state. The column list takes precedence over the select expression when both are
        /// set. Ordering entries are applied in the order added.
        /// </summary>
        ISugarQueryable<ExpandoObject> createQueryable()
        {
           var result = this.sugarClient.Queryable(tableName,tableAlias);
            if (columns.Count>0)
            {
                var selector=new List<SelectModel>();
                columns.ForEach(item => {
                    selector.Add(new SelectModel() { FiledName = item.name,AsName=item.alias });
                });
                result = result.Select(selector);
            }
            else if(!string.IsNullOrEmpty(selectExpression))
            {
                result = result.Select(selectExpression);
            }
            if (!string.IsNullOrEmpty(whereExpression))
            {
                result=result.Where(whereExpression, whereParamters);
            }
            orderByExpressions.ForEach(item => result = result.OrderBy(item.name + " " + item.order));
            return result;
        }
        public List<Dictionary<string, object>> get()
        {
            return createQueryable().ToDictionaryList();
        }
        public Dictionary<string, object> first()
        {
            var result = createQueryable().First();
            return result != null ? new Dictionary<string, object>(result) : null;
        }
        /// <summary>
        /// Page numbers count from 1; with the defaults this returns the first 10 rows.
        /// </summary>
        public List<Dictionary<string, object>> toPageList(int pageNo=1,int pageRecCount=10)
        {
            return createQueryable().ToPageList(pageNo, pageRecCount).Select(item=> new Dictionary<string, object>(item)).ToList();
        }
        public int insert(Dictionary<string, object> data)
        {
            
           // Returns the affected row count, not a generated identity.
           return sugarClient.Insertable(data).AS(tableName).ExecuteCommand();
        }
        public int update(Dictionary<string, object> data)
        {

            var updateable = sugarClient.Updateable(data).AS(tableName);
            if (!string.IsNullOrEmpty(whereExpression))
            {
                updateable = updateable.Where(whereExpression, whereParamters);
            }
            return updateable.ExecuteCommand();
        }
        public int delete()
        {
            var deleteable = sugarClient.Deleteable<object>().AS(tableName);
            if (!string.IsNullOrEmpty(whereExpression))
            {
                deleteable = deleteable.Where(whereExpression, whereParamters);
            }
            return deleteable.ExecuteCommand();
        }
    }
}
