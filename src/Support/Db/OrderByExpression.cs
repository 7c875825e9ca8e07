/*
 * Holds one ordering entry, a field name and direction text, both empty by default.
 */
namespace Allelor.Core.Support.Db
{
    public class OrderByExpression
    {
        public OrderByExpression(string name = "", string order = "")
        {
            this.name = name;
            this.order = order;
        }
        public string name = "";
        public string order = "";
    }
}
