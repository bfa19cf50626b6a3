/*
 * Collects the distinct product category IDs reachable under a set of tree node GUIDs by staging
 * the GUIDs in a session temp table and joining it against the tree tables. The constructor fixes
 * the table name. GetProductCategory then uses one connection to create the table, insert each
 * GUID, run the query from composeProductCategoryQuerySQL and drop the table. All of these steps
 * must share that connection, because a '#' table is visible only to the session that created it.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
	using System;
    using System.Data.Common;
    using System.Collections.Generic;
    using AlmeZo.CALLEDOR.Utilities.Configuration;

    using log4net;
    using log4net.Config;

	public class ProductNodeGuidTempTable
	{
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(ProductNodeGuidTempTable));
        private const string COLUMN_NAME = "NodeGuid";
        private string m_temmTableName;

        public ProductNodeGuidTempTable()
        {
            // Configure log4net using the .config file
            XmlConfigurator.Configure();

            // A leading '#' makes a session-local temp table. The hyphens in the 36-character GUID
            // string are swapped for underscores so the name needs no brackets.
            m_temmTableName = "#" + Guid.NewGuid().ToString().Replace('-', '_');
        }

        /// <summary>
        /// get the product category data of descendents of specified nodes
        /// </summary>
        /// <returns>true if success</returns>
        public bool GetProductCategory(string[] guidList, string userGuid, IConnectionString connStrReader, out int[] cateoryList)
        {
            m_logger.InfoFormat("==> ProductNodeGuidTempTable::GetProductCategory(), user id = {0}", userGuid);
            bool bRet = true;
            List<int> types = new List<int>();
            string connStr, providerName;
            connStr = connStrReader.GetConnectionString(connStrReader.ConnStrKey, out providerName);
            // The provider name reported by the connection string reader selects the
            // DbProviderFactory that builds the connection.
            DbProviderFactory factory = DbProviderFactories.GetFactory(providerName);
            using (DbConnection cn = factory.CreateConnection())
            {
                cn.ConnectionString = connStr;
                cn.Open();
                DbCommand command = cn.CreateCommand();
                DbDataReader dr = null;
            
                try
                {
                    // 1) create temp table
                    command.CommandText = string.Format(
                        "CREATE TABLE {0}({1} char(36) collate database_default)",
                        m_temmTableName, COLUMN_NAME);
                    // char(36) fits the hyphenated GUID string. database_default collation keeps
                    // the later join on tb_Tree.Guid from failing on a tempdb collation mismatch.
                    command.ExecuteNonQuery();

                    // 2) insert nodes into temp table
                    m_logger.DebugFormat("insert {0} nodes into temp table", guidList.Length.ToString());
                    for (int i = 0; i < guidList.Length; i++)
                    {
                        m_logger.DebugFormat("node guid = '{0}'", guidList[i]);
                        command.CommandText = string.Format(
                            "INSERT INTO {0} VALUES(@NodeGuid)",
                            m_temmTableName);
                        command.Parameters.Clear();
                        DbParameter param = command.CreateParameter();
                        param.ParameterName = "@NodeGuid";
                        // A null entry is inserted as an empty string rather than a database null.
                        param.Value = (object)guidList[i] ?? string.Empty;
                        command.Parameters.Add(param);
                        command.ExecuteNonQuery();
                    }
                    command.Parameters.Clear();

                    // 3) get product category
                    m_logger.Debug("select product category type ...");
                    command.CommandText = composeProductCategoryQuerySQL(userGuid);
                    dr = command.ExecuteReader();
                    if (dr != null && dr.HasRows == true)
                    {
                        while (dr.Read() == true)
                        {
                            int type = 0;
                            // Values that don't parse as an int are skipped, including database
                            // nulls, whose ToString is empty.
                            if (int.TryParse(dr["ProductCategory"].ToString(), out type))
                            {
                                m_logger.DebugFormat("type = '{0}'", type.ToString());
                                types.Add(type);
                            }
                        }
                    }
                }
                catch (DbException e)
                {
                    m_logger.Error(e.Message);
                    // A database error ends the steps early and makes the method return false.
                    // types keeps the rows read before the error, so cateoryList may be partial.
                    bRet = false;
                }
                finally
                {
                    // The reader is closed before the drop because a connection generally cannot
                    // run another command while a reader is still open on it.
                    if (dr != null)
                    {
                        dr.Close();
                    }
                    try
                    {
                        // 4) clean up temp table 
                        DbCommand cmdDrop = cn.CreateCommand();
                        cmdDrop.CommandText = string.Format(
                            "Drop TABLE {0}", m_temmTableName);
                        cmdDrop.ExecuteNonQuery();
                    }
                    catch (DbException e)
                    {
                        // A failed drop is only logged and does not change the return value.
                        m_logger.Error(e.Message);
                    }           
                }
            }
            cateoryList = types.ToArray();
            m_logger.InfoFormat("<== ProductNodeGuidTempTable::GetProductCategory()...{0}", (bRet == true) ? "success" : "fail");            
            return bRet;
        }

        private string composeProductCategoryQuerySQL(string userGuid)
        {
            // Nested-set join: t1 is each staged node, and t2 is every node whose
            // LeftIndex..RightIndex range lies inside t1's, t1 included. For t1 = (1, 10), t2 =
            // (4, 5) matches because 1 <= 4 and 10 >= 5, while (11, 12) does not. Only Type 2 or 4
            // nodes are kept, and DISTINCT drops repeats from overlapping subtrees.
            string sSql = string.Format(
                @"SELECT DISTINCT c.ID_ProductCategory AS ProductCategory
                       FROM {0}
                       INNER JOIN tb_Tree t1 WITH(NOLOCK)
                         ON {0}.{1} = t1.Guid
                       INNER JOIN tb_Tree t2 WITH(NOLOCK)
                         ON  t1.LeftIndex <= t2.LeftIndex
                         AND t1.RightIndex >= t2.RightIndex
                       INNER JOIN tb_TreeNode tn WITH(NOLOCK)
                         ON  tn.Guid = t2.Guid AND (tn.Type=2 OR tn.Type=4)
                       INNER JOIN tb_ProductToCategory c WITH(NOLOCK)
                         ON c.ID_ProductType = tn.ProductType",
                 m_temmTableName, COLUMN_NAME);
            return sSql;
        }
	}
}
