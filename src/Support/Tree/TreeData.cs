/*
 * Turns a flat list of rows into nested dictionaries. toTree treats rows whose parent field is
 * null or empty as roots. createTreeNode copies a row and recursively collects, under a children
 * list, every row whose parent value equals the row's key when both are compared as text. The
 * overloads default the key to id, the parent field to parentId and the list name to children.
 * Each node rescans the whole list, and parent links must not form a cycle, because the recursion
 * follows them with no stop.
 */
using System.Collections.Generic;

namespace Allelor.Core.Support.Tree
{
    public class TreeData: Dictionary<string,object>  
    {
        public TreeData(Dictionary<string,object> data)
        {
            foreach (var item in data)
            {
                this.Add(item.Key, item.Value);
            }
        }
        public static TreeData createTreeNode(List<Dictionary<string, object>> data,string mainKeyName,string parentFieldName,string childrenName,Dictionary<string, object> parentNode)
        {
            var parent = new TreeData(parentNode);
            var children = new List<TreeData>();
            // If the row already has a key named childrenName, Add throws ArgumentException.
            parent.Add(childrenName, children);
            foreach (var item in data)
            {
                // Every row must contain parentFieldName and the parent must contain mainKeyName,
                // or the indexer throws KeyNotFoundException. Values are compared through
                // ToString, so 3 and "3" match.
                var pid = item[parentFieldName];
                if (pid!=null && pid.ToString() == parentNode[mainKeyName].ToString())
                {
                    children.Add(createTreeNode(data,mainKeyName, parentFieldName,childrenName,item));
                }

            }
            return parent;
        }
        public static TreeData createTreeNode(List<Dictionary<string, object>> data, string parentFieldName, Dictionary<string, object> parentNode)
        {
            return createTreeNode(data, "id", parentFieldName, "children", parentNode);
        }
        public static TreeData createTreeNode(List<Dictionary<string, object>> data, Dictionary<string, object> parentNode)
        {
            return createTreeNode(data, "id", "parentId", "children", parentNode);
        }
        public static List<TreeData> toTree(List<Dictionary<string, object>> data,string mainKeyName,string parentFieldName,string childrenName)
        {
            var result = new List<TreeData>();
            foreach (var item in data)
            {
                var pid = item[parentFieldName];
                // Rows whose parent value matches no row's key never appear in the result, because
                // they are reached only from a matching parent.
                if (pid == null || pid.ToString()=="")
                {
                    result.Add(TreeData.createTreeNode(data,mainKeyName, parentFieldName, childrenName,item));
                }
            }
            return result;
        }
        public static List<TreeData> toTreeData(List<Dictionary<string, object>> data ,string mainKeyName, string parentFieldName)
        {
            return toTree(data, mainKeyName, parentFieldName, "children");
        }
        public static List<TreeData> toTreeData(List<Dictionary<string, object>> data, string parentFieldName)
        {
            return toTree(data,"id", parentFieldName, "children");
        }
        public static List<TreeData> toTreeData(List<Dictionary<string, object>> data)
        {
           return  toTree(data, "id", "parentId", "children");
        }
    }
}
