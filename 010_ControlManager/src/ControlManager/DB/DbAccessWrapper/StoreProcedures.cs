/*
 * Each public method gets an already open command from the private command helper, binds its
 * parameters, runs the procedure and disposes both the command and its connection. The connection
 * string is read on every call from the IConnectionString under its own ConnStrKey, so calls never
 * share a connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    /// <summary>
    /// Calls of the database's stored procedures, each under the procedure's name.
    /// </summary>
    public static class StoreProcedures
    {
        private static SqlCommand command(string procedure, IConnectionString connStr)
        {
            string provider;
            SqlCommand cmd = new SqlCommand(procedure, new SqlConnection(connStr.GetConnectionString(connStr.ConnStrKey, out provider)));
            cmd.CommandType = CommandType.StoredProcedure;
            // The connection is opened before the command is returned and stays attached to it, so
            // the caller owns closing it.
            cmd.Connection.Open();
            return cmd;
        }

        /// <summary>Selects a tree node for the reference key (a report, a widget or a query).</summary>
        public static void sp_InsertSelectedTreeNodes(string nodeGuid, string referenceKey, IConnectionString connStr)
        {
            // Disposing a SqlCommand leaves its connection open, so the second using closes the
            // connection when the block ends, even if the procedure throws.
            using (SqlCommand cmd = command("sp_InsertSelectedTreeNodes", connStr))
            using (cmd.Connection)
            {
                cmd.Parameters.AddWithValue("@NodeGuid", nodeGuid);
                // The customer type is always the ad hoc query kind, whatever the reference key
                // stands for.
                cmd.Parameters.AddWithValue("@CustomerType", (int)ACLTreeCustomerType.AdHocQueryUI);
                cmd.Parameters.AddWithValue("@ReferenceKey", referenceKey);
                cmd.ExecuteNonQuery();
            }
        }

        public static void sp_DeleteSelectedTreeNodesByRefKey(string referenceKey, IConnectionString connStr)
        {
            using (SqlCommand cmd = command("sp_DeleteSelectedTreeNodesByRefKey", connStr))
            using (cmd.Connection)
            {
                cmd.Parameters.AddWithValue("@ReferenceKey", referenceKey);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>The tree nodes selected for the reference key, as a comma-separated list.</summary>
        public static string sp_getSelectTreeNodeGuidListByReferenceKey(string referenceKey, IConnectionString connStr)
        {
            List<string> guids = new List<string>();
            using (SqlCommand cmd = command("sp_getSelectTreeNodeGuidListByReferenceKey", connStr))
            using (cmd.Connection)
            {
                cmd.Parameters.AddWithValue("@ReferenceKey", referenceKey);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // Each row's first column is trimmed, so rows "A " and "B" give "A,B"; no rows
                    // give the empty string.
                    while (reader.Read())
                        guids.Add(reader.GetString(0).Trim());
                }
            }
            return string.Join(",", guids.ToArray());
        }

        /// <summary>The guid of the system node of the type; null when there is none.</summary>
        public static string sp_ACL_DM_QueryNodeGuidByNodeType(SystemNodeType type, IConnectionString connStr)
        {
            using (SqlCommand cmd = command("sp_ACL_DM_QueryNodeGuidByNodeType", connStr))
            using (cmd.Connection)
            {
                cmd.Parameters.AddWithValue("@Type", (int)type);
                object guid = cmd.ExecuteScalar();
                // ExecuteScalar gives null when there is no row and DBNull when the first column
                // is NULL, and both become null here. Any other value is cast to string and
                // trimmed, so a non-string column throws InvalidCastException.
                return guid == null || guid is DBNull ? null : ((string)guid).Trim();
            }
        }
    }
}
