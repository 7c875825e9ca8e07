/*
 * Builds a query string by appending optional WHERE and ORDER BY clauses to a base statement. The
 * setters return the builder so calls can be chained.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace Allelor.Core.Support
{
    public class SqlBuilder
    {
        private string sql;
        private string condition;
        private string sortRules;
        public SqlBuilder(string sql)
        {
            this.sql = sql;
        }
        public SqlBuilder setWhere(string condition)
        {
            this.condition = condition;
            return this;
        }
        public SqlBuilder setOrderBy(string sortRules)
        {
            this.sortRules = sortRules;
            return this;
        }
        public string toSql()
        {
            string result = sql;
            // A null or empty condition skips the clause, but whitespace-only text is still
            // appended.
            if (condition != null && condition != "")
            {
                result += " WHERE " + condition;
            }
            // ORDER BY always comes after WHERE, whatever order the setters were called in.
            if (sortRules != null && sortRules != "")
            {
                result += " ORDER BY " + sortRules;
            }

            return result;
        }
    }
}
