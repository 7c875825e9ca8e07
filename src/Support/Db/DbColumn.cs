/*
 * Describes one selected column as a source name with an optional alias. selectColName is the
 * alias when one is set and the name otherwise, e.g. ("user_name", "name") gives "name".
 */
namespace Allelor.Core.Support.Db
{
    public class DbColumn
    {
        public DbColumn(string name = "", string alias = "")
        {
            this.name = name;
            this.alias = alias;
        }
        public string name = "";
        public string alias = "";
        public string selectColName
        {
            get
            {
                return string.IsNullOrEmpty(alias) ? name : alias;
            }
        }
    }
}
