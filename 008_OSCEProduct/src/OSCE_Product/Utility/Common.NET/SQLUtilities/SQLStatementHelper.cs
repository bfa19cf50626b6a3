/*
 * Builds query text that returns the Guids of tree nodes at or under a reference node, limited to
 * nodes that have a resource relation with the given account.
 */
using System;
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.Utilities.SQLUtilities
{
    /// <summary>
    /// Class <c>Name</c> SQL Statement provider adminstrator.
    /// </summary>
    public static class SQLStatementGenerator
    {
        #region ACL sql operation.
        public static string GetProductEntitiesByReferenceKey(string Reference_Key, string Temp_Table_Name, string AccountGuid)
        {
            // Nested-set containment: a row with LeftIndex 3 and RightIndex 8 lies inside a
            // reference range of 1..10 but not one of 4..7. So the result holds the reference node
            // and its descendants.
            string sqlStatement = string.Format("SELECT Guid FROM tb_Tree JOIN\r\n"
                + "                (SELECT LeftIndex, RightIndex FROM tb_Tree\r\n"
                + "                JOIN {0} ON tb_Tree.Guid={0}.STN_NodeGuid " +
                " AND " +
                " {0}.STN_ReferenceKey='{1}' " +
                ")  as tempTree\r\n"
                + "                ON tb_Tree.RightIndex <= tempTree.RightIndex and " +
                "tb_Tree.LeftIndex >= tempTree.LeftIndex \r\n"
                + "                JOIN tb_AccountResourceRelation " +
                "ON tb_Tree.Guid = tb_AccountResourceRelation.ResourceGuid " +
                "AND tb_AccountResourceRelation.AccountGuid = '{2}' "
                , Temp_Table_Name, EscapeSqlLiteral(Reference_Key), EscapeSqlLiteral(AccountGuid));

            return sqlStatement;
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubles single quotes, so O'Neil becomes O''Neil inside the quoted literal. A null
            // value stays null, which string.Format renders as empty.
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion
    }
}
