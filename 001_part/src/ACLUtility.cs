/*
 * Wraps a SQL Server database that holds a product tree and account-to-resource permissions behind
 * ACLProvider. Its public methods forward to a private ACLImplementationInterface picked in the
 * constructor, and in the shown code that is always ACLDatabaseProvider. A caller creates an
 * ACLProvider, calls Initial with a connection string and may call SetTimeout. After that, each
 * query opens its own SqlConnection, runs a stored procedure or inline SQL, and returns a
 * DataTable, string array, permission array or tb_TreeNodeEntry. UpdateUserResourcePermission
 * takes its own connection string and replaces an account's permission rows in one transaction,
 * using a global temporary table guarded by a static lock.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.Collections;
using log4net;
using AlmeZo.CALLEDOR.Utilities.Performance;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    /// <summary>
    /// Entry point for callers: all instance members except UpdateUserResourcePermission pass
    /// straight through to the implementation object chosen at construction.
    /// </summary>
    public class ACLProvider
    {
        /// <summary>
        /// Static, so one lock object is shared by every ACLProvider instance in the process.
        /// UpdateUserResourcePermission holds it while it creates, fills and drops the single
        /// global temporary table name it uses, so two calls in this process cannot use that table
        /// at the same time.
        /// </summary>
        private static object myLock = new object();

        /// <summary>
        /// 構成系產品概要的Table欄位
        /// </summary>
        public class tb_TreeNodeEntry
        {
            /// <summary>
            /// Guid string of the node. Every property below is a plain get/set over one of these
            /// fields, with no validation.
            /// </summary>
            private string guid;
            private TreeEntityType type;
            private string displayname;
            private string parentguid;
            private string iconname;

            /// <summary>
            /// Stores the five values as given. Nothing is checked, so null strings are kept as
            /// null.
            /// </summary>
            public tb_TreeNodeEntry(string guid,
                TreeEntityType type,
                string displayname,
                string parentguid,
                string iconname)
            {
                this.guid = guid;
                this.type = type;
                this.displayname = displayname;
                this.parentguid = parentguid;
                this.iconname = iconname;
            }
            public string Guid
            {
                get { return guid; }
                set { guid = value; }
            }
            public TreeEntityType Type
            {
                get { return type; }
                set { type = value; }
            }
            public string DisplayName
            {
                get { return displayname; }
                set { displayname = value; }
            }
            public string ParentGuid
            {
                get { return parentguid; }
                set { parentguid = value; }
            }
            public string IconName
            {
                get { return iconname; }
                set { iconname = value; }
            }
        }

        /// <summary>
        /// 構成系產品資源關連的Table欄位
        /// </summary>
        public class tb_AccountResourceRelationEntry
        {
            private string accountguid;
            private string resourceguid;
            private ResourcePermission permission;

            /// <summary>
            /// Stores the three values as given, with no checks.
            /// </summary>
            public tb_AccountResourceRelationEntry(
                string accountguid,
                string resourceguid,
                ResourcePermission permission)
            {
                this.accountguid = accountguid;
                this.resourceguid = resourceguid;
                this.permission = permission;
            }
            public string AccountGuid
            {
                get { return accountguid; }
                set { accountguid = value; }
            }
            public string ResourceGuid
            {
                get { return resourceguid; }
                set { resourceguid = value; }
            }
            public ResourcePermission Permission
            {
                get { return permission; }
                set { permission = value; }
            }
        }

        /// <summary>
        /// Selects the backing implementation. The constructor maps DATABASE, and through its
        /// default branch also SQL and CM, to ACLDatabaseProvider.
        /// </summary>
        public enum ACLProviderType
        {
            DATABASE,
            SQL,
            CM
        }

        /// <summary>
        /// Private contract between ACLProvider and its backend. Because it is private, only
        /// classes nested in ACLProvider can implement it, and callers reach it only through
        /// ACLProvider's forwarding methods.
        /// </summary>
        private interface ACLImplementationInterface
        {
            /// <summary>
            /// Value is applied as CommandTimeout on most commands the implementation builds, so it
            /// should be set before queries run.
            /// </summary>
            void SetTimeout(int Timeout);

            /// <summary>
            /// Receives the connection string. It must be called before any query method, because
            /// each one builds its SqlConnection from the stored value.
            /// </summary>
            bool Initial(string initialstring);

            /// <summary>
            /// Returns the guids a user may access for the given permission, or null when there are
            /// none.
            /// </summary>
            string[] GetGuidListByUserGuidAndPermission(string UserGuid, ResourcePermission Permission);

            /// <summary>
            /// 取得合法之詳細資料
            /// </summary>
            DataTable GetDetailedGuidListTableByByUserGuidAndPermission(string UserGuid, ResourcePermission Permission);

            /// <summary>
            /// 取得合法父系下的子節點詳細資料
            /// </summary>
            DataTable GetDetailedChildGuidListTableByParentGuidUserGuid(string UserGuid, string ParentGuid);

            /// <summary>
            /// Creates a node under ParentGuid with the given type, display name and icon.
            /// </summary>
            void InsertTreeNode(string Guid, TreeEntityType type, string DisplayName, string ParentGuid, string IconName);

            void RemoveTreeNode(string Guid);

            void EditTreeNode(string Guid, string DisplayName);

            /// <summary>
            /// Moves a node to NewParentGuid for an account. PermissionKeep is passed through as a
            /// flag.
            /// </summary>
            void DropTreeNode(string Guid, string NewParentGuid, string AccountGuid, bool PermissionKeep);

            ResourcePermission[] GetPermissionsByUserGuid(string UserGuid);

            //取得系統樹狀節點資訊
            DataTable GetSystemNodeTable();

            //取得合法的直接下屬子系資訊
            DataTable GetDirectChildGuidListbyParentGuidUserGuid(string ParentGuid, string UserGuid, ResourcePermission Permission);

            //取得該產品資訊
            DataTable GetProductInfobyGuid(string Guid);

            //取得分權管理的產品樹狀節點
            DataTable GetProductTree(NodeFilterType filtertype);

            DataTable GetProductTreebyGuid(string Guid);

            DataTable GetSingleProductTreebyGuid(string UserGuid, string Guid);

            DataTable GetProductTreeRootNodebyUserGuid(string UserGuid);

            DataTable GetUniqueProductbyUserGuid(string UserGuid, long LeftIndex, long RightIndex);


            DataTable GetUniqueProductbyGuid(string UserGuid, string Guid);

            //取得合法之詳細資料
            DataTable GetProductInfoGuidListTableByByUserGuidAndPermission(string UserGuid, ResourcePermission Permission, NodeFilterType filtertype);

            DataTable GetProductInfoGuidListTableByByUserGuidAndPermissionWidget(string UserGuid);

            /// <summary>
            /// Returns the node joined to the system node of type 1, or null when none exists.
            /// </summary>
            tb_TreeNodeEntry GetProductTreeRootNode();
        }

        /// <summary>
        /// Database backend. Each method opens a new SqlConnection from ConnectionString inside a
        /// using block, so no connection is held between calls, and applies m_Timeout to its
        /// command. The members are implemented explicitly, so they can only be called through an
        /// ACLImplementationInterface reference.
        /// </summary>
        private class ACLDatabaseProvider : ACLImplementationInterface
        {
            /// <summary>
            /// Set only by Initial. Until then it is null, and opening a connection built from it
            /// fails.
            /// </summary>
            private string ConnectionString;
            /// <summary>
            /// Passed as CommandTimeout to most commands here. It stays 0 until SetTimeout runs,
            /// and for SqlCommand 0 means wait with no time limit.
            /// </summary>
            private int m_Timeout;

            private static readonly ILog log;

            /// <summary>
            /// Runs once, before the first use of ACLDatabaseProvider. It takes a logger for this
            /// type and configures log4net from the application's XML configuration.
            /// </summary>
            static ACLDatabaseProvider()
            {
                log = log4net.LogManager.GetLogger(typeof(ACLDatabaseProvider));
                log4net.Config.XmlConfigurator.Configure();
            }

            void ACLImplementationInterface.SetTimeout(int Timeout)
            {
                // Only stored here. Commands created afterwards pick it up, commands already
                // running are not affected.
                m_Timeout = Timeout;
            }


            bool ACLImplementationInterface.Initial(string initialstring)
            {
                // No format check and no trial connection happen here, so a bad connection string
                // only surfaces on the first query.
                ConnectionString = initialstring;
                // Always true in this implementation, so the return value gives no sign of whether
                // the string works.
                return true;
            }


            string[] ACLImplementationInterface.GetGuidListByUserGuidAndPermission(string UserGuid, ResourcePermission Permission)

            {
                // Stays null unless the reader yields at least one row. A user with no matching
                // guids therefore gets null, not an empty array.
                string[] strList = null;
                using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                {
                    // Collects the first column of each row before it is copied into a sized
                    // array.
                    StringCollection Result = new StringCollection();
                    SqlCommand myCommand = new SqlCommand("sp_aclQueryAccessGuidListbyUserGuid", myConnection);
                    myCommand.CommandTimeout = m_Timeout;
                    myCommand.CommandType = CommandType.StoredProcedure;
                    SqlParameter p0 = new SqlParameter("@strUserGuid", System.Data.SqlDbType.VarChar);
                    p0.Direction = ParameterDirection.Input;
                    p0.Value = UserGuid;
                    myCommand.Parameters.Add(p0);
                    SqlParameter p1 = new SqlParameter("@iPermission", System.Data.SqlDbType.Int);
                    p1.Direction = ParameterDirection.Input;
                    // The enum value is boxed into an Int parameter, so the procedure receives the
                    // numeric flag value.
                    p1.Value = Permission;
                    myCommand.Parameters.Add(p1);

                    myConnection.Open();

                    SqlDataReader reader = myCommand.ExecuteReader();

                    while (reader.Read())
                    {
                        // Casts the first column to string. A DBNull in that column makes the cast
                        // throw, which ends the call before the reader is closed. The using block
                        // still disposes the connection.
                        Result.Add((string)reader[0]);
                    }

                    if (Result.Count > 0)
                    {
                        strList = new string[Result.Count];
                        // Copies the collected guids in reader order. For example, rows "A", "B",
                        // "C" give a three-element array in that order.
                        Result.CopyTo(strList, 0);
                    }
                    reader.Close();
                }
                return strList;
            }

            /// <summary>
            /// 取得合法之詳細資料
            /// </summary>
            DataTable ACLImplementationInterface.GetDetailedGuidListTableByByUserGuidAndPermission(string UserGuid, ResourcePermission Permission)
            {
                // Returned as null only if the fill fails to create the named table. A query with
                // no rows gives an empty table.
                DataTable dataTable = null;
                using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                {
                    SqlCommand myCommand = new SqlCommand("sp_aclQueryDetailedAccessGuidListbyUserGuid", myConnection);
                    myCommand.CommandTimeout = m_Timeout;
                    myCommand.CommandType = CommandType.StoredProcedure;
                    SqlParameter p0 = new SqlParameter("@strUserGuid", System.Data.SqlDbType.VarChar);
                    p0.Direction = ParameterDirection.Input;
                    p0.Value = UserGuid;
                    myCommand.Parameters.Add(p0);
                    SqlParameter p1 = new SqlParameter("@iPermission", System.Data.SqlDbType.Int);
                    p1.Direction = ParameterDirection.Input;
                    p1.Value = Permission;
                    myCommand.Parameters.Add(p1);
                    SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);
                    // The DataSet and table names only label the result. Callers looking up
                    // columns depend on what the stored procedure returns.
                    DataSet OrigSet = new DataSet("TreeDataSet");
                    myAdapter.Fill(OrigSet, "tb_TreeNode");
                    // Returns the table named tb_TreeNode from the filled set. Its DataSet still
                    // owns it after the connection closes.
                    dataTable = OrigSet.Tables["tb_TreeNode"];
                }
                return dataTable;
            }

            /// <summary>
            /// 取得合法父系下的子節點詳細資料
            /// </summary>
            DataTable ACLImplementationInterface.GetDetailedChildGuidListTableByParentGuidUserGuid(string UserGuid, string ParentGuid)
            {
                // Uses the table name tb_EntityInfo rather than tb_TreeNode, so callers that check
                // TableName see a different name than from the sibling queries.
                DataTable dataTable = null;
                using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                {
                    SqlCommand myCommand = new SqlCommand("sp_aclQueryDetailedChildGuidListbyParentGuidUserGuid", myConnection);
                    myCommand.CommandTimeout = m_Timeout;
                    myCommand.CommandType = CommandType.StoredProcedure;
                    // This method takes UserGuid before ParentGuid, while
                    // GetDirectChildGuidListbyParentGuidUserGuid takes ParentGuid first, so the
                    // argument order differs between them.
                    SqlParameter p0 = new SqlParameter("@UserGuid", System.Data.SqlDbType.VarChar);
                    p0.Direction = ParameterDirection.Input;
                    p0.Value = UserGuid;
                    SqlParameter p1 = new SqlParameter("@ParentGuid", System.Data.SqlDbType.VarChar);
                    p1.Direction = ParameterDirection.Input;
                    p1.Value = ParentGuid;
                    myCommand.Parameters.Add(p0);
                    myCommand.Parameters.Add(p1);
                    // SqlDataAdapter.Fill opens and closes the connection itself when it is
                    // closed, which is why no explicit Open appears in the fill-based methods.
                    SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);
                    DataSet OrigSet = new DataSet();
                    myAdapter.Fill(OrigSet, "tb_EntityInfo");
                    dataTable = OrigSet.Tables["tb_EntityInfo"];
                }

                return dataTable;
            }

            /// <summary>
            /// Sends all five node values to sp_ACL_DM_InsertTreeNode. The guids go as Char and the
            /// names as NVarChar, so non-ASCII display names and icon names keep their characters.
            /// </summary>
            void ACLImplementationInterface.InsertTreeNode(string Guid, TreeEntityType type, string DisplayName, string ParentGuid, string IconName)
            {
                using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                {
                    SqlCommand myCommand = new SqlCommand("sp_ACL_DM_InsertTreeNode", myConnection);
                    myCommand.CommandTimeout = m_Timeout;
                    myCommand.CommandType = CommandType.StoredProcedure;
                    myCommand.Connection = myConnection;
                    SqlParameter p0 = new SqlParameter("@Guid", System.Data.SqlDbType.Char);
                    p0.Value = Guid;
                    SqlParameter p1 = new SqlParameter("@Type", System.Data.SqlDbType.Int);
                    // The TreeEntityType enum is sent as its integer value through an Int
                    // parameter.
                    p1.Value = type;
                    SqlParameter p2 = new SqlParameter("@DisplayName", System.Data.SqlDbType.NVarChar);
                    p2.Value = DisplayName;
                    SqlParameter p3 = new SqlParameter("@ParentGuid", System.Data.SqlDbType.Char);
                    p3.Value = ParentGuid;
                    SqlParameter p4 = new SqlParameter("@IconName", System.Data.SqlDbType.NVarChar);
                    p4.Value = IconName;

                    myCommand.Parameters.Add(p0);
                    myCommand.Parameters.Add(p1);
                    myCommand.Parameters.Add(p2);
                    myCommand.Parameters.Add(p3);
                    myCommand.Parameters.Add(p4);


                    myConnection.Open();
                    // No row count is checked. Whatever the procedure does is the whole effect,
                    // and an error it raises surfaces as a SqlException to the caller.
                    myCommand.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Deletes by guid through sp_aclDeleteTreeNode. Whether children or permission rows
            /// are also removed depends on that procedure.
            /// </summary>
            void ACLImplementationInterface.RemoveTreeNode(string Guid)
            {
                using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                {
                    SqlCommand myCommand = new SqlCommand("sp_aclDeleteTreeNode", myConnection);
                    myCommand.CommandTimeout = m_Timeout;
                    myCommand.CommandType = CommandType.StoredProcedure;
                    SqlParameter p0 = new SqlParameter("@Guid", System.Data.SqlDbType.Char);
                    p0.Value = Guid;
                    myCommand.Parameters.Add(p0);
                    myConnection.Open();
                    myCommand.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Renames a node. Only the display name is sent, and type, parent and icon are not
            /// touched by this call.
            /// </summary>
            void ACLImplementationInterface.EditTreeNode(string Guid, string DisplayName)
            {
                using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                {
                    SqlCommand myCommand = new SqlCommand("sp_aclEditTreeNode", myConnection);
                    myCommand.CommandTimeout = m_Timeout;
                    myCommand.CommandType = CommandType.StoredProcedure;

                    SqlParameter p0 = new SqlParameter("@Guid", System.Data.SqlDbType.Char);
                    p0.Value = Guid;
                    SqlParameter p1 = new SqlParameter("@DisplayName", System.Data.SqlDbType.NVarChar);
                    p1.Value = DisplayName;

                    myCommand.Parameters.Add(p0);
                    myCommand.Parameters.Add(p1);
                    myConnection.Open();
                    myCommand.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Sends the node guid, new parent, account guid and PermissionKeep (as a Bit) to
            /// sp_aclDropTreeNode in one call.
            /// </summary>
            void ACLImplementationInterface.DropTreeNode(string Guid, string NewParentGuid, string AccountGuid, bool PermissionKeep)
            {
                using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                {
                    SqlCommand myCommand = new SqlCommand("sp_aclDropTreeNode", myConnection);
                    myCommand.CommandTimeout = m_Timeout;
                    myCommand.CommandType = CommandType.StoredProcedure;

                    // The connection is opened before the parameters are built. Here that order
                    // has no effect, because the command only runs at ExecuteNonQuery.
                    myConnection.Open();

                    SqlParameter p0 = new SqlParameter("@Guid", System.Data.SqlDbType.Char);
                    p0.Value = Guid;
                    SqlParameter p1 = new SqlParameter("@NewParentGuid", System.Data.SqlDbType.Char);
                    p1.Value = NewParentGuid;
                    SqlParameter p2 = new SqlParameter("@AccountGuid", System.Data.SqlDbType.Char);
                    p2.Value = AccountGuid;
                    SqlParameter p3 = new SqlParameter("@PermissionKeep", System.Data.SqlDbType.Bit);
                    p3.Value = PermissionKeep;

                    myCommand.Parameters.Add(p0);
                    myCommand.Parameters.Add(p1);
                    myCommand.Parameters.Add(p2);
                    myCommand.Parameters.Add(p3);

                    myCommand.ExecuteNonQuery();
                }
            }

            /// <summary>
            /// Splits one stored permission value into separate ResourcePermission flags. It
            /// returns null when the account has no relation row, or when none of the five tested
            /// flags is set.
            /// </summary>
            ResourcePermission[] ACLImplementationInterface.GetPermissionsByUserGuid(string UserGuid)
            {
                ResourcePermission[] PermissionArray = null;
                using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                {
                    SqlCommand myCommand = new SqlCommand();
                    myCommand.CommandTimeout = m_Timeout;
                    // Inline SQL with TOP 1 reads at most one Permission value for the account.
                    // NOLOCK lets the read proceed without waiting on locks held by other
                    // sessions.
                    myCommand.CommandText = "SELECT TOP 1 Permission FROM tb_AccountResourceRelation WITH(NOLOCK) WHERE AccountGuid=@AccountGuid";
                    myCommand.Connection = myConnection;

                    SqlParameter p0 = new SqlParameter("@AccountGuid", System.Data.SqlDbType.Char);
                    p0.Value = UserGuid;
                    myCommand.Parameters.Add(p0);

                    myConnection.Open();

                    SqlDataReader myReader = myCommand.ExecuteReader();

                    // Collects each distinct flag found. The Contains checks keep a flag from
                    // being added twice if more than one row were read.
                    ArrayList PermissionList = new ArrayList();
                    while (myReader.Read())
                    {
                        // Each test masks the stored value with one flag. Testing a value that
                        // combines create and view gives create here and view three tests later,
                        // so the result is {create, view} in that order.
                        if (((((ResourcePermission)myReader["Permission"]) & ResourcePermission.create) == ResourcePermission.create)
                            && !PermissionList.Contains(ResourcePermission.create))
                        {
                            PermissionList.Add(ResourcePermission.create);
                        }
                        if (((((ResourcePermission)myReader["Permission"]) & ResourcePermission.edit) == ResourcePermission.edit)
                            && !PermissionList.Contains(ResourcePermission.edit))
                        {
                            PermissionList.Add(ResourcePermission.edit);
                        }
                        if (((((ResourcePermission)myReader["Permission"]) & ResourcePermission.view) == ResourcePermission.view)
                            && !PermissionList.Contains(ResourcePermission.view))
                        {
                            PermissionList.Add(ResourcePermission.view);
                        }
                        if (((((ResourcePermission)myReader["Permission"]) & ResourcePermission.delete) == ResourcePermission.delete)
                            && !PermissionList.Contains(ResourcePermission.delete))
                        {
                            PermissionList.Add(ResourcePermission.delete);
                        }
                        if (((((ResourcePermission)myReader["Permission"]) & ResourcePermission.Transfer) == ResourcePermission.Transfer)
                            && !PermissionList.Contains(ResourcePermission.Transfer))
                        {
                            PermissionList.Add(ResourcePermission.Transfer);
                        }
                        // Five is the number of flags tested above. Once all are present, further
                        // rows cannot add anything, so reading stops.
                        if (PermissionList.Count == 5)
                            break;
                    }
                    if (PermissionList.Count > 0)
                    {
                        PermissionArray = new ResourcePermission[PermissionList.Count];
                        // Array order follows the test order create, edit, view, delete, Transfer,
                        // never the bit order of the stored value.
                        PermissionList.CopyTo(PermissionArray);
                    }
                }
                return PermissionArray;
            }


            /// <summary>
            /// 取得系統樹狀節點資訊
            /// </summary>
            DataTable ACLImplementationInterface.GetSystemNodeTable()
            {
                // Calls sp_aclQuerySystemNodeTable with no parameters and returns its rows as a
                // table named tb_SystemNode.
                DataTable dataTable = null;
                using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                {
                    SqlCommand myCommand = new SqlCommand("sp_aclQuerySystemNodeTable", myConnection);
                    myCommand.CommandType = CommandType.StoredProcedure;
                    myCommand.CommandTimeout = m_Timeout;
                    SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);
                    DataSet OrigSet = new DataSet();
                    myAdapter.Fill(OrigSet, "tb_SystemNode");
                    dataTable = OrigSet.Tables["tb_SystemNode"];
                }
                return dataTable;
            }

            /// <summary>
            /// 取得合法的直接下屬子系資訊
            /// </summary>
            DataTable ACLImplementationInterface.GetDirectChildGuidListbyParentGuidUserGuid(string ParentGuid, string UserGuid, ResourcePermission Permission)
            {
                DataTable dataTable = null;
                // The whole query runs inside a PerformanceLogger block named after the method,
                // and that block is disposed once the table is filled.
                using (PerformanceLogger logger = new PerformanceLogger("GetDirectChildGuidListbyParentGuidUserGuid"))
                {
                    using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                    {
                        SqlCommand myCommand = new SqlCommand("sp_aclQueryDirectChildGuidListbyParentGuidUserGuid", myConnection);
                        myCommand.CommandType = CommandType.StoredProcedure;
                        myCommand.CommandTimeout = m_Timeout;
                        // ParentGuid comes first both in the signature and in the parameters,
                        // matching the public wrapper's order.
                        SqlParameter p0 = new SqlParameter("@ParentGuid", System.Data.SqlDbType.VarChar);
                        p0.Direction = ParameterDirection.Input;
                        p0.Value = ParentGuid;
                        myCommand.Parameters.Add(p0);
                        SqlParameter p1 = new SqlParameter("@UserGuid", System.Data.SqlDbType.VarChar);
                        p1.Direction = ParameterDirection.Input;
                        p1.Value = UserGuid;
                        myCommand.Parameters.Add(p1);
                        SqlParameter p2 = new SqlParameter("@Permission", System.Data.SqlDbType.Int);
                        p2.Direction = ParameterDirection.Input;
                        // The permission enum is sent as its integer value. Which children count
                        // as allowed is decided by the stored procedure.
                        p2.Value = Permission;
                        myCommand.Parameters.Add(p2);

                        SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);
                        DataSet OrigSet = new DataSet("TreeDataSet");
                        myAdapter.Fill(OrigSet, "tb_TreeNode");
                        dataTable = OrigSet.Tables["tb_TreeNode"];
                    }
                }

                return dataTable;
            }

            //取得該產品資訊
            DataTable ACLImplementationInterface.GetProductInfobyGuid(string Guid)
            {
                // Returns only the first result set of sp_aclQueryProductInfobyGuid. Any further
                // result sets the procedure produces are filled into the DataSet but not returned.
                DataTable dataTable = null;
                using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                {
                    SqlCommand myCommand = new SqlCommand("sp_aclQueryProductInfobyGuid", myConnection);
                    myCommand.CommandType = CommandType.StoredProcedure;
                    myCommand.CommandTimeout = m_Timeout;
                    SqlParameter p0 = new SqlParameter("@Guid", System.Data.SqlDbType.Char);
                    p0.Value = Guid;
                    myCommand.Parameters.Add(p0);
                    SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);
                    DataSet OrigSet = new DataSet();
                    myAdapter.Fill(OrigSet);
                    // Tables[0] is read without a count check. Fill creates a table whenever the
                    // procedure returns a result set, even one with no rows.
                    dataTable = OrigSet.Tables[0];
                }
                return dataTable;
            }

            //取得分權管理的產品樹狀節點
            DataTable ACLImplementationInterface.GetProductTree(NodeFilterType filtertype)
            {
                // Fills a bare DataTable rather than a named DataSet table, so the result has the
                // adapter's default table name.
                DataTable dataTable = null;
                using (PerformanceLogger logger = new PerformanceLogger("GetProductTree"))
                {
                    using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                    {
                        SqlCommand myCommand = new SqlCommand("sp_aclQueryProductTree", myConnection);
                        myCommand.CommandType = CommandType.StoredProcedure;
                        myCommand.CommandTimeout = m_Timeout;
                        SqlParameter p1 = new SqlParameter("@iFilterType", System.Data.SqlDbType.Int);
                        p1.Direction = ParameterDirection.Input;
                        // The NodeFilterType enum is sent as its integer value to @iFilterType.
                        // The filtering itself happens inside the stored procedure.
                        p1.Value = filtertype;
                        myCommand.Parameters.Add(p1);

                        SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);
                        DataTable returnTable = new DataTable();
                        myAdapter.Fill(returnTable);
                        dataTable = returnTable;
                    }
                }
                return dataTable;
            }

            DataTable ACLImplementationInterface.GetProductTreebyGuid(string Guid)
            {
                // Product tree rooted at or selected by the given guid, passed as Char to
                // sp_aclQueryProductTreebyGuid. No null check is made here, unlike the user-scoped
                // queries below.
                DataTable dataTable = null;
                using (PerformanceLogger logger = new PerformanceLogger("GetProductTreebyGuid"))
                {
                    using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                    {
                        SqlCommand myCommand = new SqlCommand("sp_aclQueryProductTreebyGuid", myConnection);
                        myCommand.CommandType = CommandType.StoredProcedure;
                        myCommand.CommandTimeout = m_Timeout;
                        SqlParameter p1 = new SqlParameter("@Guid", System.Data.SqlDbType.Char);
                        p1.Value = Guid;
                        myCommand.Parameters.Add(p1);
                        SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);
                        DataTable returnTable = new DataTable();
                        myAdapter.Fill(returnTable);
                        dataTable = returnTable;
                    }
                }
                return dataTable;
            }

            DataTable ACLImplementationInterface.GetSingleProductTreebyGuid(string UserGuid, string Guid)
            {
                DataTable dataTable = null;
                using (PerformanceLogger logger = new PerformanceLogger("GetSingleProductTreebyGuid"))
                {
                    // If either argument is null, no query is sent and the method returns null. An
                    // empty table, by contrast, means the query ran and matched nothing.
                    if (UserGuid != null && Guid != null)
                    {
                        using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                        {
                            SqlCommand myCommand = new SqlCommand("sp_aclQuerySingleProductTreebyGuid", myConnection);
                            myCommand.CommandType = CommandType.StoredProcedure;
                            myCommand.CommandTimeout = m_Timeout;

                            SqlParameter p1 = new SqlParameter("@UserGuid", System.Data.SqlDbType.Char);
                            p1.Value = UserGuid;
                            myCommand.Parameters.Add(p1);

                            SqlParameter p2 = new SqlParameter("@Guid", System.Data.SqlDbType.Char);
                            p2.Value = Guid;
                            myCommand.Parameters.Add(p2);

                            SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);

                            DataTable returnTable = new DataTable();
                            myAdapter.Fill(returnTable);

                            dataTable = returnTable;
                        }


                    }
                }
                return dataTable;
            }

            DataTable ACLImplementationInterface.GetProductTreeRootNodebyUserGuid(string UserGuid)
            {
                DataTable dataTable = null;
                using (PerformanceLogger logger = new PerformanceLogger("GetProductTreeRootNodebyUserGuid"))
                {
                    // A null UserGuid skips the database call and yields null.
                    if (UserGuid != null)
                    {
                        using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                        {
                            SqlCommand myCommand = new SqlCommand("sp_aclQueryProductTreeRootNodebyUserGuid", myConnection);
                            myCommand.CommandType = CommandType.StoredProcedure;
                            myCommand.CommandTimeout = m_Timeout;
                            SqlParameter p1 = new SqlParameter("@UserGuid", System.Data.SqlDbType.Char);
                            p1.Value = UserGuid;
                            myCommand.Parameters.Add(p1);

                            SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);

                            DataTable returnTable = new DataTable();
                            myAdapter.Fill(returnTable);

                            dataTable = returnTable;
                        }

                    }
                }
                return dataTable;
            }

            /// <summary>
            /// Same null-user guard as above. LeftIndex and RightIndex go to the procedure
            /// unchanged as BigInt parameters.
            /// </summary>
            DataTable ACLImplementationInterface.GetUniqueProductbyUserGuid(string UserGuid, long LeftIndex, long RightIndex)
            {
                DataTable dataTable = null;
                using (PerformanceLogger logger = new PerformanceLogger("GetUniqueProductbyUserGuid"))
                {
                    if (UserGuid != null)
                    {
                        using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                        {
                            SqlCommand myCommand = new SqlCommand("sp_aclQueryUniqueProductbyUserGuid", myConnection);
                            myCommand.CommandType = CommandType.StoredProcedure;
                            myCommand.CommandTimeout = m_Timeout;
                            SqlParameter p1 = new SqlParameter("@UserGuid", System.Data.SqlDbType.Char);
                            p1.Value = UserGuid;
                            myCommand.Parameters.Add(p1);

                            SqlParameter p2 = new SqlParameter("@LeftIndex", System.Data.SqlDbType.BigInt);

                            p2.Value = LeftIndex;
                            myCommand.Parameters.Add(p2);
                            SqlParameter p3 = new SqlParameter("@RightIndex", System.Data.SqlDbType.BigInt);
                            p3.Value = RightIndex;
                            myCommand.Parameters.Add(p3);
                            SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);

                            DataTable returnTable = new DataTable();
                            myAdapter.Fill(returnTable);

                            dataTable = returnTable;
                        }

                    }
                }
                return dataTable;
            }

            /// <summary>
            /// Both guids must be non-null for the query to run, otherwise the result is null.
            /// </summary>
            DataTable ACLImplementationInterface.GetUniqueProductbyGuid(string UserGuid, string Guid)
            {
                DataTable dataTable = null;
                using (PerformanceLogger logger = new PerformanceLogger("GetUniqueProductbyGuid"))
                {
                    if (UserGuid != null && Guid != null)
                    {
                        using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                        {
                            SqlCommand myCommand = new SqlCommand("sp_aclQueryUniqueProductbyGuid", myConnection);
                            myCommand.CommandType = CommandType.StoredProcedure;
                            myCommand.CommandTimeout = m_Timeout;

                            SqlParameter p1 = new SqlParameter("@UserGuid", System.Data.SqlDbType.Char);
                            p1.Value = UserGuid;
                            myCommand.Parameters.Add(p1);

                            SqlParameter p2 = new SqlParameter("@Guid", System.Data.SqlDbType.Char);
                            p2.Value = Guid;
                            myCommand.Parameters.Add(p2);

                            SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);

                            DataTable returnTable = new DataTable();
                            myAdapter.Fill(returnTable);

                            dataTable = returnTable;
                        }


                    }
                }
                return dataTable;
            }


            DataTable ACLImplementationInterface.GetProductInfoGuidListTableByByUserGuidAndPermissionWidget(string UserGuid)
            {
                // Created up front, so unlike most siblings this method never returns null. On
                // success it returns a filled table, possibly empty.
                DataTable dt = new DataTable();

                // string.Format has no placeholders here, so the text is used as written. The user
                // guid reaches the table-valued function only through the @UserGuid parameter.
                string sql = string.Format("select * from fn_ACL_GetAccessibleNodesWidget(@UserGuid);");
                using (SqlConnection conn = new SqlConnection(ConnectionString))
                {
                    // The connection is opened explicitly because the SET command below must run
                    // on it before the query.
                    conn.Open();
                    SqlDataAdapter da = new SqlDataAdapter();
                    SqlCommand cmd = new SqlCommand(sql, conn);
                    SqlCommand cmd2 = new SqlCommand("SET ARITHABORT ON", conn);
                    // SET ARITHABORT ON changes a session option on this connection, so the
                    // function query that follows on the same connection runs with that option on.
                    cmd2.ExecuteNonQuery();

                    // Sent as a fixed-length Char of 36, the length of a hyphenated guid string.
                    cmd.Parameters.Add("@UserGuid", SqlDbType.Char, 36).Value = UserGuid;
                    da.SelectCommand = cmd;
                    SqlCommandBuilder cb = new SqlCommandBuilder(da);
                    // Fill runs the select on the already open connection and leaves it open. The
                    // using block closes it.
                    da.Fill(dt);
                }

                return dt;
            }

            /// <summary>
            /// 取得合法之詳細資料
            /// </summary>
            DataTable ACLImplementationInterface.GetProductInfoGuidListTableByByUserGuidAndPermission(string UserGuid, ResourcePermission Permission, NodeFilterType filtertype)
            {
                // Stays null only if the fill does not produce a tb_TreeNode table.
                DataTable dataTable = null;

                // Logs, at debug level, the procedure call with the user guid, permission and
                // filter type filled in, before the command is built. The text is for reading in
                // logs only and is never executed.
                m_logger.DebugFormat("[SEGTT-148976] SQL: exec sp_aclQueryDetailedProductInfoAccessGuidListbyUserGuidWthFilter '{0}', {1}, {2}",
                    UserGuid, Permission,filtertype);
                
                using (PerformanceLogger logger = new PerformanceLogger("GetProductInfoGuidListTableByByUserGuidAndPermissionWithFilter"))
                {
                    using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                    {
                        // Same shape as GetDetailedGuidListTableByByUserGuidAndPermission, plus a
                        // third Int parameter carrying the NodeFilterType value.
                        SqlCommand myCommand = new SqlCommand("sp_aclQueryDetailedProductInfoAccessGuidListbyUserGuidWthFilter", myConnection);
                        myCommand.CommandType = CommandType.StoredProcedure;
                        myCommand.CommandTimeout = m_Timeout;
                        SqlParameter p0 = new SqlParameter("@strUserGuid", System.Data.SqlDbType.VarChar);
                        p0.Direction = ParameterDirection.Input;
                        p0.Value = UserGuid;
                        myCommand.Parameters.Add(p0);
                        SqlParameter p1 = new SqlParameter("@iPermission", System.Data.SqlDbType.Int);
                        p1.Direction = ParameterDirection.Input;
                        p1.Value = Permission;
                        myCommand.Parameters.Add(p1);
                        SqlParameter p2 = new SqlParameter("@iFilterType", System.Data.SqlDbType.Int);
                        p2.Direction = ParameterDirection.Input;
                        p2.Value = filtertype;
                        myCommand.Parameters.Add(p2);
                        SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand);
                        DataSet OrigSet = new DataSet("TreeDataSet");
                        myAdapter.Fill(OrigSet, "tb_TreeNode");
                        // Named tb_TreeNode, like the unfiltered detailed query, so callers can
                        // treat both results alike.
                        dataTable = OrigSet.Tables["tb_TreeNode"];
                    }
                }

                return dataTable;
            }

            tb_TreeNodeEntry ACLImplementationInterface.GetProductTreeRootNode()
            {
                // Stays null when no node joins to a system node of type 1.
                tb_TreeNodeEntry myTreeEntry = null;
                using (SqlConnection myConnection = new SqlConnection(ConnectionString))
                {
                    SqlCommand myCommand = new SqlCommand();
                    myCommand.Connection = myConnection;
                    myCommand.CommandTimeout = m_Timeout;
                    // Inline SQL with no parameters. It joins tree nodes to system nodes on Guid
                    // and keeps those whose system node type is 1.
                    myCommand.CommandText = "select t.guid, t.Type, t.DisplayName, t.IconName " +
                                            "from tb_TreeNode t inner join tb_SystemNode s " +
                                            "on t.Guid = s.Guid where s.type=1 ";


                    myConnection.Open();
                    SqlDataReader reader = myCommand.ExecuteReader();
                    // Each row overwrites myTreeEntry, so if several rows match, the last one read
                    // is returned.
                    while (reader.Read())
                    {
                        // ParentGuid is set to an empty string, not read from the database. The
                        // four read columns are cast directly, so each must be non-null in the
                        // row.
                        myTreeEntry = new tb_TreeNodeEntry((string)reader["guid"],
                            (TreeEntityType)reader["Type"],
                            (string)reader["DisplayName"],
                            "",
                            (string)reader["IconName"]);


                    }
                    reader.Close();
                    // An explicit close before the using block ends. Dispose on the already closed
                    // connection then does nothing further.
                    myConnection.Close();
                }
                return myTreeEntry;
            }
        }

        /// <summary>
        /// Set once in the constructor and never replaced. Every forwarding method below calls
        /// through it.
        /// </summary>
        private ACLImplementationInterface implementation;

        /// <summary>
        /// Every ACLProviderType value ends up with an ACLDatabaseProvider, either through the
        /// DATABASE case or the default branch.
        /// </summary>
        public ACLProvider(ACLProviderType providertype)
        {
            switch (providertype)
            {
                case ACLProviderType.DATABASE:
                    implementation = new ACLDatabaseProvider();
                    break;
                default:
                    implementation = new ACLDatabaseProvider();
                    break;
            }
        }


        /// <summary>
        /// Forwards to the implementation, where it becomes the CommandTimeout of later commands.
        /// UpdateUserResourcePermission does not use it and sets its own fixed timeouts.
        /// </summary>
        public void SetTimeout(Int32 Timeout)
        {
            implementation.SetTimeout(Timeout);
        }

        /// <summary>
        /// Must be called before any forwarding query. Its true result comes from the
        /// implementation, and here it does not reflect whether the connection string works.
        /// </summary>
        public bool Initial(string initialstring)
        {
            return implementation.Initial(initialstring);
        }

        /// <summary>
        /// The public name drops "And" from the interface name. Returns null, not an empty array,
        /// when nothing matches.
        /// </summary>
        public string[] GetGuidListByUserGuidPermission(string UserGuid, ResourcePermission Permission)
        {
            return implementation.GetGuidListByUserGuidAndPermission(UserGuid, Permission);
        }

        public DataTable GetDetailedGuidListTableByByUserGuidAndPermission(string UserGuid, ResourcePermission Permission)
        {
            return implementation.GetDetailedGuidListTableByByUserGuidAndPermission(UserGuid, Permission);
        }

        /// <summary>
        /// Argument order is UserGuid then ParentGuid, the reverse of
        /// GetDirectChildGuidListbyParentGuidUserGuid.
        /// </summary>
        public DataTable GetDetailedChildGuidListTableByParentGuidUserGuid(string UserGuid, string ParentGuid)
        {
            return implementation.GetDetailedChildGuidListTableByParentGuidUserGuid(UserGuid, ParentGuid);
        }

        public void InsertTreeNode(string Guid, TreeEntityType type, string DisplayName, string ParentGuid, string IconName)
        {
            implementation.InsertTreeNode(Guid, type, DisplayName, ParentGuid, IconName);
        }

        public void RemoveTreeNode(string Guid)
        {
            implementation.RemoveTreeNode(Guid);
        }

        public void EditTreeNode(string Guid, string DisplayName)
        {
            implementation.EditTreeNode(Guid, DisplayName);
        }

        /// <summary>
        /// Forwards all four values unchanged to the implementation's DropTreeNode.
        /// </summary>
        public void DropTreeNode(string Guid, string NewParentGuid, string AccountGuid, bool PermissionKeep)
        {
            implementation.DropTreeNode(Guid, NewParentGuid, AccountGuid, PermissionKeep);
        }

        /// <summary>
        /// Returns null when the account has no relation row or none of the five tested flags are
        /// set.
        /// </summary>
        public ResourcePermission[] GetPermissionsByUserGuid(string UserGuid)
        {
            return implementation.GetPermissionsByUserGuid(UserGuid);
        }

        //取得系統樹狀節點資訊
        public DataTable GetSystemNodeTable()
        {
            return implementation.GetSystemNodeTable();
        }

        //取得合法的直接下屬子系資訊
        public DataTable GetDirectChildGuidListbyParentGuidUserGuid(string ParentGuid, string UserGuid, ResourcePermission Permission)
        {
            return implementation.GetDirectChildGuidListbyParentGuidUserGuid(ParentGuid, UserGuid, Permission);
        }

        //取得該產品資訊
        public DataTable GetProductInfobyGuid(string Guid)
        {
            return implementation.GetProductInfobyGuid(Guid);
        }

        /// <summary>
        /// Forwards the permission and the node filter to the filtered detailed query, which writes
        /// a debug log line before running.
        /// </summary>
        public DataTable GetProductInfoGuidListTableByByUserGuidAndPermission(string UserGuid, ResourcePermission Permission,NodeFilterType filtertype)
        {
            return implementation.GetProductInfoGuidListTableByByUserGuidAndPermission(UserGuid, Permission, filtertype);
        }

        /// <summary>
        /// Unlike most queries here, the underlying call returns an empty table rather than null
        /// when nothing matches.
        /// </summary>
        public DataTable GetProductInfoGuidListTableByByUserGuidAndPermissionWidget(string UserGuid)
        {
            return implementation.GetProductInfoGuidListTableByByUserGuidAndPermissionWidget(UserGuid);
        }

        public DataTable GetProductTree(NodeFilterType filtertype)
        {
            return implementation.GetProductTree(filtertype);
        }

        public DataTable GetProductTreebyGuid(string Guid)
        {
            return implementation.GetProductTreebyGuid(Guid);
        }

        /// <summary>
        /// Returns null without querying when either guid is null.
        /// </summary>
        public DataTable GetSingleProductTreebyGuid(string UserGuid, string Guid)
        {
            return implementation.GetSingleProductTreebyGuid(UserGuid, Guid);
        }

        public DataTable GetProductTreeRootNodebyUserGuid(string UserGuid)
        {
            return implementation.GetProductTreeRootNodebyUserGuid(UserGuid);
        }

        public DataTable GetUniqueProductbyUserGuid(string UserGuid, long LeftIndex, long RightIndex)
        {
            return implementation.GetUniqueProductbyUserGuid(UserGuid, LeftIndex, RightIndex);
        }

        public DataTable GetUniqueProductbyGuid(string UserGuid, string Guid)
        {
            return implementation.GetUniqueProductbyGuid(UserGuid, Guid);
        }

        /// <summary>
        /// Converts a TreeEntityType into an eNode_Type. For example, Agent becomes FolderChild and
        /// AgentGroup becomes FolderDomain, and any value without a case, including undefined
        /// numeric values, becomes Unknown.
        /// </summary>
        public static eNode_Type MappingTypeFromUIToDM(TreeEntityType treetype)
        {
            switch (treetype)
            {
                case TreeEntityType.Widget:
                    return eNode_Type.Widget;
                case TreeEntityType.SystemNode:
                    return eNode_Type.StandaloneWidget;
                case TreeEntityType.Folder:
                    return eNode_Type.FolderRoot;
                case TreeEntityType.AgentGroup:
                    return eNode_Type.FolderDomain;
                case TreeEntityType.Agent:
                    return eNode_Type.FolderChild;
                default:
                    return eNode_Type.Unknown;
            }
        }

        /// <summary>
        /// Static logger for ACLProvider. The nested ACLDatabaseProvider also writes through it in
        /// its filtered product query.
        /// </summary>
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(ACLProvider));

        /// <summary>
        /// Reads the database name from the "Initial Catalog=" part of the connection string and
        /// returns that database's collation name. It opens a separate connection of its own, apart
        /// from any transaction the caller holds.
        /// </summary>
        private string GetSQLDBCollation(string strConnectionString)
        {
            string collation = null;
            SqlConnection cnn = new SqlConnection(strConnectionString);
            cnn.Open();

            string findstring = "Initial Catalog=";
            // Start is the first character after "Initial Catalog=". For "Data Source=s;Initial
            // Catalog=Sales;User ID=u" it lands on the "S" of Sales.
            int startindex = strConnectionString.IndexOf(findstring) + findstring.Length;
            // End is the next semicolon after the start. When the catalog is the last entry with
            // no trailing semicolon, it is set to the string's end.
            int endindex = strConnectionString.IndexOf(';', startindex);
            if (endindex < 0)
                endindex = strConnectionString.Length;
            // In the example above this takes the five characters "Sales". Surrounding double
            // quotes are trimmed so a quoted name still matches.
            string dbname = strConnectionString.Substring(startindex, endindex - startindex).Trim(new char[] { '"' });

            string sql = "SELECT DATABASEPROPERTYEX(@DbName, 'Collation')";

            m_logger.Debug(sql);


            SqlCommand sqlcmd = new
                SqlCommand(sql, cnn);
            // The name goes in as an NVarChar(128) parameter, not as text joined into the SQL.
            sqlcmd.Parameters.Add("@DbName", SqlDbType.NVarChar, 128).Value = dbname;

            SqlDataReader sqlrd = sqlcmd.ExecuteReader();

            // DATABASEPROPERTYEX returns one row, so the loop keeps that single value. A null
            // result would make the cast throw.
            while (sqlrd.Read())
            {
                collation = (string)sqlrd[0];
            }

            cnn.Close();

            return collation;

        }

        /// <summary>
        /// Replaces every resource permission row of one account. It deletes the old rows, then,
        /// when guids are given, inserts new ones at iPermission through a temporary table and
        /// sp_InsertProductResource, all in one transaction. aclTable supplies each guid's
        /// ProductType, Type and ProductVersion columns.
        /// </summary>
        public void UpdateUserResourcePermission(string strUserGuid, string[] strResourceGuids, int iPermission, string strConnectionString, DataTable aclTable)
        {
            SqlConnection conn = new SqlConnection(strConnectionString);
            try
            {
                conn.Open();
                // Everything that follows, including the bulk copy, runs in this transaction, so
                // either all of it commits or none of it does.
                SqlTransaction tran = conn.BeginTransaction();

                // Removes all existing relation rows for the account before any new ones are
                // added. With a null or empty guid array this delete is the only change made.
                SqlCommand cmd = new SqlCommand("DELETE FROM tb_AccountResourceRelation WHERE AccountGuid = @AccountGuid ", conn, tran);
                cmd.Parameters.Add("@AccountGuid", SqlDbType.Char, 36).Value = strUserGuid;
                // A fixed 120 second timeout for the delete, independent of SetTimeout.
                cmd.CommandTimeout = 120;
                cmd.ExecuteNonQuery();


                // Null and empty arrays both skip the insert path, so the commit then leaves the
                // account with no relation rows from this method.
                if (strResourceGuids != null && strResourceGuids.Length > 0)
                {
                    string strCreateTempEntityListTable;
                    SqlCommand cmdCreateTempEntityListTable;
                    SqlCommand cmdDropTempEntityListTable;
                    DataTable dt;

                    // The ## prefix makes this a global temporary table whose name is visible to
                    // every session on the server. The lock keeps concurrent calls in this process
                    // from creating or dropping it at the same time.
                    lock (myLock)
                    {
                        strCreateTempEntityListTable = "";

                        // The Guid column gets the database's own collation, looked up through a
                        // second connection, so its text comparisons follow that collation rather
                        // than the temp database's default.
                        strCreateTempEntityListTable = string.Format("CREATE TABLE {0} ({1} CHAR(36) COLLATE {2}, {3} INT, {4} INT, {5} VARCHAR(19))",
                            "##TempEntityList", "Guid", GetSQLDBCollation(strConnectionString), "ProductType", "EntityType", "ProductVersion");

                        m_logger.Debug(strCreateTempEntityListTable);

                        // Created on the transaction's connection and inside the transaction, so
                        // the table exists in the same context as the bulk copy and procedure that
                        // follow.
                        cmdCreateTempEntityListTable = new SqlCommand(strCreateTempEntityListTable, conn, tran);

                        cmdCreateTempEntityListTable.ExecuteNonQuery();


                        // In-memory rows with the same four columns as the temp table, filled from
                        // aclTable and then bulk copied across.
                        dt = new DataTable();
                        dt.Columns.Add("Guid", typeof(string));
                        dt.Columns.Add("ProductType", typeof(int));
                        dt.Columns.Add("EntityType", typeof(int));
                        dt.Columns.Add("ProductVersion", typeof(string));



                        using (PerformanceLogger logger2 = new PerformanceLogger("UpdateUserResourcePermission"))
                        {
                            // Guids with no matching row in aclTable are skipped. A guid listed
                            // twice is added twice, because nothing removes duplicates.
                            foreach (string strResourceGuid in strResourceGuids)
                            {
                                // Builds a DataTable.Select filter on the Guid column. Single
                                // quotes are doubled so a guid containing one cannot break the
                                // expression, and a null guid is searched as an empty string.
                                DataRow[] rows = aclTable.Select(string.Format("Guid = '{0}'", (strResourceGuid ?? string.Empty).Replace("'", "''")));

                                m_logger.Debug(string.Format("strResourceGuid : {0} == rows.Length : {1}", strResourceGuid, rows.Length));
                                if (rows.Length > 0)
                                {
                                    DataRow dr = dt.NewRow();
                                    // Only the first matching row is used when aclTable holds
                                    // several rows with the same guid.
                                    dr["Guid"] = rows[0]["Guid"].ToString();
                                    // An empty ProductType becomes 0. Any other text goes through
                                    // int.Parse, which throws FormatException on non-numeric text,
                                    // and that is not caught by the SqlException handler below.
                                    dr["ProductType"] = rows[0]["ProductType"].ToString() == string.Empty ? 0 : int.Parse(rows[0]["ProductType"].ToString());
                                    // The Type column's text is parsed as a TreeEntityType name or
                                    // number, then mapped with MappingTypeFromUIToDM and stored as
                                    // an int. For example, "Agent" becomes the integer value of
                                    // FolderChild, and text that is neither a member name nor a
                                    // number makes Enum.Parse throw.
                                    dr["EntityType"] = (int)ACLProvider.MappingTypeFromUIToDM((TreeEntityType)Enum.Parse(typeof(TreeEntityType), rows[0]["Type"].ToString()));
                                    dr["ProductVersion"] = rows[0]["ProductVersion"].ToString();

                                    dt.Rows.Add(dr);
                                }
                            }

                            // The copy runs on the same connection and transaction, so the rows
                            // are visible to the procedure call below and are rolled back with
                            // everything else if the transaction is not committed.
                            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, tran))
                            {
                                bulkCopy.BatchSize = 5000;
                                bulkCopy.BulkCopyTimeout = 60;
                                bulkCopy.DestinationTableName = "##TempEntityList";
                                // Explicit name mappings pair each in-memory column with the temp
                                // table column of the same name, whatever their positions.
                                bulkCopy.ColumnMappings.Add("Guid", "Guid");
                                bulkCopy.ColumnMappings.Add("ProductType", "ProductType");
                                bulkCopy.ColumnMappings.Add("EntityType", "EntityType");
                                bulkCopy.ColumnMappings.Add("ProductVersion", "ProductVersion");
                                bulkCopy.WriteToServer(dt);
                                bulkCopy.Close();
                            }

                            // Runs after the temp table is filled, passing the account guid and
                            // the permission value to apply. It gets a fixed 300 second timeout.
                            SqlCommand cmdProductResource = new SqlCommand("sp_InsertProductResource", conn, tran);
                            cmdProductResource.Parameters.Add("@AccountGuid", SqlDbType.VarChar, 36).Value = strUserGuid;
                            cmdProductResource.Parameters.Add("@Permission", SqlDbType.Int).Value = iPermission;
                            cmdProductResource.CommandType = CommandType.StoredProcedure;
                            cmdProductResource.CommandTimeout = 300;
                            cmdProductResource.ExecuteNonQuery();

                        } // end of using PerformanceLogger

                        // The variable is reused to hold the DROP statement. The drop runs inside
                        // the lock, so the next caller in this process finds the name free.
                        strCreateTempEntityListTable = string.Format("DROP TABLE {0}", "##TempEntityList");
                        cmdDropTempEntityListTable = new SqlCommand(strCreateTempEntityListTable, conn, tran);
                        cmdDropTempEntityListTable.ExecuteNonQuery();




                    } // end of  lock
                }

                // Only reached when every step above succeeded, so the delete and the inserts
                // become visible together.
                tran.Commit();
            }
            catch (SqlException ex)
            {
                // Logs the SQL error message and a fixed line, then rethrows the original
                // exception with its stack unchanged.
                m_logger.ErrorFormat("SqlException={0}", ex.Message);
                m_logger.Error(" Update product permission error !.");
                throw;

            }
            finally
            {
                // Runs on success and on any exception. If the transaction was never committed,
                // closing the connection rolls it back.
                conn.Close();
            }

        }

        /// <summary>
        /// Forwards to the implementation. Returns null when no tree node is linked to a system
        /// node of type 1.
        /// </summary>
        public tb_TreeNodeEntry GetProductTreeRootNode()
        {
            return implementation.GetProductTreeRootNode();
        }
    }
}
