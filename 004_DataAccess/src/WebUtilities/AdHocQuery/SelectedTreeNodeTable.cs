using System;


using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.Configuration;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// contains functions about access table "tb_SelectedTreeNodes" in database
    /// </summary>
    public class SelectedTreeNodeTable
    {
        /// <summary>
        /// table name
        /// </summary>
        private const string SELECTED_TREE_NODE_TABLE_NAME = "tb_SelectedTreeNodes";

        /// <summary>
        /// insert every tree node guid in list
        /// </summary>
        /// <param name="guidList">guid list. separated by comma</param>
        /// <param name="referenceKey">refercnece key</param>
        public static void Insert(string guidList, string referenceKey, IConnectionString connStrReader)
        {
            // A null list throws here. An empty string still yields one empty entry, and ", ,"
            // yields blank entries; each one is passed on. Duplicates are inserted once per
            // occurrence.
            foreach (string guid in guidList.Split(','))
            {
                // Entries are trimmed, so " a, b" inserts "a" and "b". There is one
                // stored-procedure call per entry.
                CALLEDOR.Utilities.DB.StoreProcedures.sp_InsertSelectedTreeNodes(
                    guid.Trim(),
                    referenceKey,
                    connStrReader);
            }
        }

        /// <summary>
        /// delete records by reference key
        /// </summary>
        /// <param name="refKey">reference key</param>
        public static void DeleteByReferenceKey(string refKey, IConnectionString connStrReader)
        {
            CALLEDOR.Utilities.DB.StoreProcedures.sp_DeleteSelectedTreeNodesByRefKey(refKey, connStrReader);
        }

        /// <summary>
        /// update selected nodes to table
        /// replace the oringal node if key exists
        /// </summary>
        /// <param name="guidList">guid list. separated by comma</param>
        /// <param name="refKey">refercnece key</param>
        public static void UpdateByRefKey(string guidList, string refKey, IConnectionString connStrReader)
        {
            // Deleting first makes the key end up holding only the new list rather than old plus
            // new nodes; swapping these two calls would wipe the fresh rows.
            DeleteByReferenceKey(refKey, connStrReader);
            Insert(guidList, refKey, connStrReader);
        }


        /// <summary>
        /// read selected node list
        /// </summary>
        /// <param name="refKey">reference key</param>
        /// <returns>guid list</returns>
        public static string GetSelectedTreeNodeListByReferenceKey(string refKey, IConnectionString connStrReader)
        {
          return  CALLEDOR.Utilities.DB.StoreProcedures.sp_getSelectTreeNodeGuidListByReferenceKey(refKey, connStrReader);
        }
    }
}
