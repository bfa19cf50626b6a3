/*
 * Implements an ASP.NET MembershipProvider over a SQL Server database whose user rows are read
 * from the v_UserInfo view and written through stored procedures. Initialize must run first: it
 * fixes the password format, loads the connection string every data method uses and configures
 * log4net. Most data methods open their own SqlConnection from that string, run one command, close
 * it in a finally block, and on failure log and return null, false, an empty collection or a
 * ProviderError status instead of throwing. User objects are built by GetUserFromReader, and
 * because the view yields one row per user and role, the readers fold repeated user names into one
 * user with several roles. The standard Membership methods such as CreateUser and
 * ValidateUser(string, string) throw NotSupportedException, so callers cast to this provider and
 * use its own create, read, update, delete, activate and challenge-based validate methods.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership
{
    using System;
    using System.Configuration.Provider;
    using System.Collections.Specialized;
    using System.Data.SqlClient;
    using System.Data;
    using System.Web.Security;
    using System.IO;
    using log4net;
    using AlmeZo.CALLEDOR.Utilities.WebUtilities;
    using AlmeZo.CALLEDOR.Utilities.Web;

    /// <summary>
    /// Sealed provider holding only configuration state (password format and connection string); it
    /// keeps no open connection between calls, so every public method can be called independently
    /// once Initialize has run.
    /// </summary>
    public sealed class CALLEDOR_MembershipProvider : MembershipProvider
    {    
        /// <summary>
        /// One static logger shared by every instance; InitLog4net loads the configuration file
        /// that decides where its output goes.
        /// </summary>
        private static readonly ILog m_log = LogManager.GetLogger(typeof(CALLEDOR_MembershipProvider));

        #region For GetUserFromReader member function
        /// <summary>
        /// Ordinals used by GetUserFromReader to read columns by position; the order must match the
        /// column list in QUERY_USER_INFO_FROM_VIEW_USER_INFO and in the inline SELECTs of GetUser
        /// and GetUserByGuid, e.g. RoleName is 1, Category is 15 and BaseDN is 17 of the 18
        /// columns. Reordering either side silently reads the wrong column or throws an
        /// InvalidCastException.
        /// </summary>
        private enum enUserInfoColumn : int
        {             
            UserName = 0,
            RoleName,
            UserGuid,
            DomainName,
            FullName,
            Password,
            MailAddress,
            PagerNumber,
            PhoneNumber,
            MSN,
            LastLoginTime,
            IsActivate,
            CreateTime,
            CreatorGuid,
            CMGuid,
            Category,
            ObjectGuid,
            BaseDN
        }

        /// <summary>
        /// Ordinals for the three-column SELECT in ValidateUser (UserGuid 0, UserName 1, Password
        /// 2); they must follow that query's column order.
        /// </summary>
        private enum enUserPasswordColumn : int
        {
            UserGuid = 0,
            UserName,
            Password,
        }
        #endregion

        #region Variables
        /// <summary>
        /// Key handed to WebConnectionStrings in Initialize to look up the database connection
        /// string.
        /// </summary>
        private const string mDefaultConnectionStringName = "db_CMConnectionString";//Initialize
        /// <summary>
        /// Shared column list for the listing methods, which append an ORDER BY or WHERE clause;
        /// the trailing space keeps the appended clause separated from "v_UserInfo".
        /// </summary>
        private const string QUERY_USER_INFO_FROM_VIEW_USER_INFO = "SELECT UserName, RoleName, UserGuid, DomainName, FullName, [Password], MailAddress, PagerNumber, PhoneNumber, MSN, LastLoginTime, IsActivate, CreateTime, CreatorGuid, CMGuid, Category, ObjectGuid, BaseDN FROM v_UserInfo ";
        /// <summary>
        /// Null until Initialize runs, so every data method depends on Initialize (or the
        /// ConnectionString setter) having been called first.
        /// </summary>
        private string m_connectionString = null;

        /// <summary>
        /// Stays Clear unless Initialize reads another supported value from the passwordFormat
        /// setting.
        /// </summary>
        private MembershipPasswordFormat m_passwordFormat = MembershipPasswordFormat.Clear;
        #endregion

        /// <summary>
        /// Standard provider setup: validates the config, lets the base class record the name and
        /// description, then reads the password format and connection string and configures
        /// logging, in that order.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
                throw new ArgumentNullException("config");

            // A null or empty name would make base.Initialize throw, so a default name is
            // substituted first.
            if (name == null || name.Length == 0)
                name = "SqlMembershipProvider";

            // Sets the Name property that GetUserFromReader later passes to every
            // CALLEDOR_MembershipUser it builds.
            base.Initialize(name, config);

            // A missing passwordFormat key falls back to Clear.
            string strPasswordFormat = config["passwordFormat"];
            if (strPasswordFormat == null)
                strPasswordFormat = "Clear";

            // Matching is case-sensitive, so "clear" or "hashed" throws ProviderException. Hashed
            // and Encrypted are accepted here, but EncodePassword and UnEncodePassword throw
            // ProviderException for any format other than Clear, so SQL user creation, password
            // updates and reads with password fail under those settings.
            switch (strPasswordFormat)
            {
                case "Hashed":
                    m_passwordFormat = MembershipPasswordFormat.Hashed;
                    break;

                case "Encrypted":
                    m_passwordFormat = MembershipPasswordFormat.Encrypted;
                    break;

                case "Clear":
                    m_passwordFormat = MembershipPasswordFormat.Clear;
                    break;

                default:
                    throw new ProviderException("Password format not supported.");
            }
            // Connection string lookup is left to WebConnectionStrings; whatever it returns is
            // what every later SqlConnection is built from.
            WebConnectionStrings webConnectionStrings = new WebConnectionStrings(mDefaultConnectionStringName);
            m_connectionString = webConnectionStrings.GetConnectionString();

            // Runs last, so log4net is configured only after the format and connection string have
            // been read successfully; an invalid format throws before logging is set up.
            InitLog4net();
        }
        #region Properties
        /// <summary>
        /// The setter discards the value, so the application name is always string.Empty and
        /// queries never filter by application.
        /// </summary>
        public override string ApplicationName
        {
            get { return string.Empty; }
            set { }
        }

        /// <summary>
        /// Kept false to match ResetPassword, which throws NotSupportedException.
        /// </summary>
        public override bool EnablePasswordReset
        {
            get { return false; }
        }

        /// <summary>
        /// Kept false to match GetPassword, which throws NotSupportedException.
        /// </summary>
        public override bool EnablePasswordRetrieval
        {
            get { return false; }
        }

        // Not support change password question and answer
        public override bool RequiresQuestionAndAnswer
        {
            get { return false; }
        }

        // All User's email address can be duplicate.
        public override bool RequiresUniqueEmail
        {
            get { return false; }
        }

        // No limitation of the number of invalid login attempts 
        public override int MaxInvalidPasswordAttempts
        {
            get { return 0; }
        }

        // No limitation of the number of invalid login attempts 
        public override int PasswordAttemptWindow
        {
            get { return 0; }
        }

        /// <summary>
        /// Reflects the value chosen in Initialize; EncodePassword and UnEncodePassword switch on
        /// this property.
        /// </summary>
        public override MembershipPasswordFormat PasswordFormat
        {
            get { return m_passwordFormat; }
        }

        // No limitation of the number of special characters in the password.
        public override int MinRequiredNonAlphanumericCharacters
        {
            get { return 0; }
        }

        // No limitation of the length of password.
        public override int MinRequiredPasswordLength
        {
            get { return 0; }
        }

        // This regex uses to check the password strength.
        public override string PasswordStrengthRegularExpression
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// The setter replaces the string loaded in Initialize; because each method builds a new
        /// SqlConnection from this field, the change applies to every later call.
        /// </summary>
        public string ConnectionString
        {
            get { return m_connectionString; }
            set { m_connectionString = value; }
        }
        #endregion

        /// <summary>
        /// Creates a local SQL account: raises the ValidatingPassword event, checks that the name
        /// is free, runs sp_InsertNewUser, then reads the stored user back. The out status reports
        /// InvalidPassword, DuplicateUserName, ProviderError or Success.
        /// </summary>
        public MembershipUser CALLEDOR_CreateSqlUser(string username, string password, string fullname, string mailAddress, 
                                                 string phonenumber, string pagernumber, string msnaddress, 
                                                 string strCreatorGuid, string strCMGuid, bool bIsActivate, 
                                                 out MembershipCreateStatus status)
        {
            
            // The third argument marks this as a new user; ValidatingPassword handlers registered
            // on the base provider can set Cancel to reject the password.
            ValidatePasswordEventArgs e = new ValidatePasswordEventArgs(username, password, true);            
            OnValidatingPassword(e);

            if (e.Cancel)
            {
                status = MembershipCreateStatus.InvalidPassword;
                m_log.Warn(" Invalid password format. ");
                return null;                
            }           
            // Check for duplicate user name            
            MembershipUser user = GetUser(username);
            // GetUser also returns null when its query throws a SqlException, so that case
            // proceeds to the insert as if the name were free.
            if (user == null)
            {
                DateTime dtNow = DateTime.Now;
                SqlConnection connection = new SqlConnection(m_connectionString);
                SqlCommand command = new SqlCommand("sp_InsertNewUser", connection);
                command.CommandType = CommandType.StoredProcedure;

                // @ID carries the user name, limited to 64 characters, while GetUser looks names
                // up through a 256-character parameter.
                command.Parameters.Add("@ID", SqlDbType.NVarChar, 64).Value = username;

                command.Parameters.Add("@Type", SqlDbType.Int).Value = AccountType.LOCAL_ACCOUNT;
                command.Parameters.Add("@Category", SqlDbType.Int).Value = AccountCategoryType.LOCAL_USER;
                command.Parameters.Add("@DisplayName", SqlDbType.NVarChar, 256).Value = fullname;

                command.Parameters.Add("@CreateTime", SqlDbType.DateTime).Value = dtNow;
                command.Parameters.Add("@CreatorGuid", SqlDbType.Char, 36).Value = strCreatorGuid;
                command.Parameters.Add("@CMGuid", SqlDbType.Char, 36).Value = strCMGuid;

                // EncodePassword runs while parameters are built, before the try block, so under a
                // non-Clear format its ProviderException reaches the caller instead of becoming
                // ProviderError.
                command.Parameters.Add("@Password", SqlDbType.NVarChar, 256).Value = EncodePassword(password);
                command.Parameters.Add("@MailAddress", SqlDbType.NVarChar, 256).Value = mailAddress;
                command.Parameters.Add("@PagerNumber", SqlDbType.NVarChar, 256).Value = pagernumber;
                command.Parameters.Add("@PhoneNumber", SqlDbType.NVarChar, 256).Value = phonenumber;
                command.Parameters.Add("@MSN", SqlDbType.NVarChar, 256).Value = msnaddress;
                command.Parameters.Add("@IsActivate", SqlDbType.Bit).Value = bIsActivate;

                
                // Any exception, including a failed Open, is turned into ProviderError and logged
                // rather than thrown.
                try
                {
                    connection.Open();                    
                    command.ExecuteNonQuery();
                    
                    status = MembershipCreateStatus.Success;
                }
                catch(Exception ex)
                {
                    status = MembershipCreateStatus.ProviderError;
                    m_log.Error("Create SQL user error : " + username + ".", ex);
                }
                finally
                {
                    // Close runs whether or not the insert succeeded.
                    connection.Close();
                }
                // Re-reads the user so the caller gets values the insert did not receive, such as
                // UserGuid and roles; it runs after a failure too, so callers must check status
                // rather than only the return value.
                return GetUser(username);
            }
            else
            {
                status = MembershipCreateStatus.DuplicateUserName;
                m_log.Warn("Duplicate SQL user name : " + username + ".");
                return null;
            }
        }

        /// <summary>
        /// Creates a user from directory data through sp_InsertADUser, using the same duplicate
        /// check, error handling and re-read as CALLEDOR_CreateSqlUser but without raising the
        /// ValidatingPassword event.
        /// </summary>
        public MembershipUser CALLEDOR_CreateADUser(string username, string password, string fullname,
                                                string strCreatorGuid, string strCMGuid, bool bIsActivate, string strDomainName,
                                                string strObjectGuid, string strBaseDN, out MembershipCreateStatus status)
        {
            MembershipUser user = GetUser(username);
            if (user == null)
            {
                DateTime dtNow = DateTime.Now;
                SqlConnection connection = new SqlConnection(m_connectionString);
                SqlCommand command = new SqlCommand("sp_InsertADUser", connection);
                command.CommandType = CommandType.StoredProcedure;

                // Begin Stored Procedure Parameters
                command.Parameters.Add("@ID", SqlDbType.NVarChar, 64).Value = username;

                command.Parameters.Add("@Type", SqlDbType.Int).Value = AccountType.LOCAL_ACCOUNT;
                // The category sent is AccountCategoryType.AD_USER, while @Type uses the same
                // AccountType value as the SQL-user path.
                command.Parameters.Add("@Category", SqlDbType.Int).Value = AccountCategoryType.AD_USER;
                command.Parameters.Add("@DisplayName", SqlDbType.NVarChar, 256).Value = fullname;

                command.Parameters.Add("@CreateTime", SqlDbType.DateTime).Value = dtNow;
                command.Parameters.Add("@CreatorGuid", SqlDbType.Char, 36).Value = strCreatorGuid;
                command.Parameters.Add("@CMGuid", SqlDbType.Char, 36).Value = strCMGuid;

                command.Parameters.Add("@IsActivate", SqlDbType.Bit).Value = bIsActivate;
                // The object GUID is stored as given; GetUserFromReader later parses it as a hex
                // string of 16 bytes, so it must be in that form to read the user back.
                command.Parameters.Add("@ObjectGuid", SqlDbType.NVarChar, 256).Value = strObjectGuid;
                command.Parameters.Add("@Domain", SqlDbType.NVarChar, 256).Value = strDomainName;
                command.Parameters.Add("@BaseDN", SqlDbType.NVarChar, 256).Value = strBaseDN;

                try
                {
                    connection.Open();                    
                    command.ExecuteNonQuery();                   
                    status = MembershipCreateStatus.Success;
                }
                catch(Exception ex)
                {
                    status = MembershipCreateStatus.ProviderError;    
                    m_log.Error(string.Format("Create AD user error : {0}.", username), ex);
                }
                finally
                {
                    connection.Close();    
                }
                // Status must be checked as in the SQL path, since GetUser runs whether or not the
                // insert succeeded.
                return GetUser(username);                
            }
            else
            {
                status = MembershipCreateStatus.DuplicateUserName;
                m_log.Warn(" Duplicate AD user name : " + username + ". ");                
                return null;
            }
        }
        
        
        /// <summary>
        /// Loads every user sorted by name, merges rows that repeat a name into one user with
        /// several roles, then keeps only one page. Paging is done in memory after the whole view
        /// has been read.
        /// </summary>
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize,out int totalRecords)
        {
            SqlConnection con = new SqlConnection(m_connectionString);
            // The same command object first runs the count and is then reused for the row query by
            // changing CommandText.
            SqlCommand command = new SqlCommand("SELECT Count(*) FROM v_UserInfo", con);            
            MembershipUserCollection users = new MembershipUserCollection();             
            SqlDataReader reader = null;
            totalRecords = 0;
           
            try
            {
                con.Open();
                // The count is of view rows, one per user and role, so it is used only to return
                // early on an empty view.
                totalRecords = (int)command.ExecuteScalar();

                if (totalRecords <= 0)
                {
                    // Returning inside try still runs the finally block, so the connection is
                    // closed; totalRecords stays 0.
                    return users;                    
                }
                command.CommandText = QUERY_USER_INFO_FROM_VIEW_USER_INFO + "ORDER BY Username Asc";
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    bool bUserNotExist = true;

                    //for role group user, which may have two or more records, we need iterate the members to  combine the role name 
                    MembershipUser u = GetUserFromReader(reader);
                    // Linear search over the users already collected, so a name seen before gets
                    // the current row's role added instead of becoming a second user; the cost
                    // grows with the square of the number of users.
                    foreach (MembershipUser muser in users)
                    {
                        if (u.UserName == muser.UserName)
                        {
                            // The cast holds because every entry was created by GetUserFromReader.
                            CALLEDOR_MembershipUser tempUser = (CALLEDOR_MembershipUser)muser;
                            tempUser.AddRole(reader.GetString((int)enUserInfoColumn.RoleName));
                            bUserNotExist = false;
                            break;
                        }
                    }
                    if (bUserNotExist)
                    {
                        users.Add(u);
                    }
                }
               
            }
            catch (SqlException e)
            {
                m_log.Error(" SQL Exception : Can't get all user information. ", e);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                con.Close();
            }
            // Replaces the row count with the number of distinct users, e.g. user "a" in two roles
            // plus user "b" in one gives a count of 3 but totalRecords 2.
            totalRecords = users.Count;
            MembershipUserCollection pagedUsers = new MembershipUserCollection();
            // pageIndex is zero-based and the product is taken as long so large pageIndex times
            // pageSize cannot overflow int; e.g. pageIndex 2 with pageSize 10 keeps users at
            // positions 20 to 29. A start beyond the end, or a pageSize of zero or less, yields an
            // empty page.
            long lStart = (long)pageIndex * pageSize;
            long lIndex = 0;
            foreach (MembershipUser pu in users)
            {
                if (lIndex >= lStart && lIndex < lStart + pageSize)
                {
                    pagedUsers.Add(pu);
                }
                lIndex++;
            }
            users = pagedUsers;
            
            return users;
        }
        /// <summary>
        /// Returns all users with roles merged, sorted by user name ascending when bASC is true and
        /// descending otherwise; no paging. SQL errors are logged and whatever was collected is
        /// returned.
        /// </summary>
        public MembershipUserCollection GetAllUsersOrderByUserName(bool bASC)
        {
            SqlConnection con = new SqlConnection(m_connectionString);
            SqlCommand command = new SqlCommand("SELECT Count(*) FROM v_UserInfo", con);
            MembershipUserCollection users = new MembershipUserCollection();
            SqlDataReader reader = null;
            // The count serves only the early return when the view is empty.
            int totalRecords = 0;

            try
            {
                con.Open();
                totalRecords = (int)command.ExecuteScalar();

                if (totalRecords <= 0)
                {
                    return users;
                }
                if (bASC)
                {
                    command.CommandText = QUERY_USER_INFO_FROM_VIEW_USER_INFO + "ORDER BY Username Asc";
                }
                else
                {
                    command.CommandText = QUERY_USER_INFO_FROM_VIEW_USER_INFO + "ORDER BY Username DESC";
                }
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    bool bUserNotExist = true;

                    //for role group user, which may have two or more records, we need iterate the members to  combine the role name 
                    MembershipUser u = GetUserFromReader(reader);
                    // Same merge as in GetAllUsers: a name already collected gets this row's role
                    // added rather than a new entry.
                    foreach (MembershipUser muser in users)
                    {
                        if (u.UserName == muser.UserName)
                        {                           
                            CALLEDOR_MembershipUser tempUser = (CALLEDOR_MembershipUser)muser;
                            tempUser.AddRole(reader.GetString((int)enUserInfoColumn.RoleName));
                            bUserNotExist = false;
                            break;
                        }
                    }
                    if (bUserNotExist)
                    {
                        users.Add(u);
                    }

                }

            }
            catch (SqlException e)
            {
                m_log.Error(" SQL Exception : Can't get all user information order by user name. ", e);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                con.Close();
            }

            return users;
        }
        /// <summary>
        /// Same as GetAllUsersOrderByUserName but sorted by DomainName; users with equal domain
        /// names come back in whatever order the database returns them.
        /// </summary>
        public MembershipUserCollection GetAllUsersOrderByDomainName(bool bASC)
        {
            SqlConnection con = new SqlConnection(m_connectionString);
            SqlCommand command = new SqlCommand("SELECT Count(*) FROM v_UserInfo", con);
            MembershipUserCollection users = new MembershipUserCollection();
            SqlDataReader reader = null;
            int totalRecords = 0;

            try
            {
                con.Open();
                totalRecords = (int)command.ExecuteScalar();

                if (totalRecords <= 0)
                {
                    return users;
                }
                if (bASC)
                {
                    command.CommandText = QUERY_USER_INFO_FROM_VIEW_USER_INFO + "ORDER BY DomainName Asc";
                }
                else
                {
                    command.CommandText = QUERY_USER_INFO_FROM_VIEW_USER_INFO + "ORDER BY DomainName DESC";
                }
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    bool bUserNotExist = true;

                    //for role group user, which may have two or more records, we need iterate the members to  combine the role name 
                    MembershipUser u = GetUserFromReader(reader);
                    // Rows for one user are not guaranteed to be adjacent when sorting by domain,
                    // so the whole collected list is searched for a match.
                    foreach (MembershipUser muser in users)
                    {
                        if (u.UserName == muser.UserName)
                        {                           
                            CALLEDOR_MembershipUser tempUser = (CALLEDOR_MembershipUser)muser;
                            tempUser.AddRole(reader.GetString((int)enUserInfoColumn.RoleName));
                            bUserNotExist = false;
                            break;
                        }
                    }
                    if (bUserNotExist)
                    {
                        users.Add(u);
                    }
                }

            }
            catch (SqlException e)
            {
                m_log.Error(" SQL Exception : Can't get all user information order by domain name. ", e);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                con.Close();
            }

            return users;
        }
        /// <summary>
        /// Returns the users whose Category column equals 3, with roles merged; the early-return
        /// count is taken over the whole view, not only those rows.
        /// </summary>
        public MembershipUserCollection GetAllADUser()
        {
            SqlConnection con = new SqlConnection(m_connectionString);
            SqlCommand command = new SqlCommand("SELECT Count(*) FROM v_UserInfo ", con);
            MembershipUserCollection users = new MembershipUserCollection();
            SqlDataReader reader = null;
            int totalRecords = 0;

            try
            {
                con.Open();
                totalRecords = (int)command.ExecuteScalar();

                if (totalRecords <= 0)
                {
                    return users;
                }                
                // No ORDER BY is appended, so the result order is whatever the database returns.
                command.CommandText = QUERY_USER_INFO_FROM_VIEW_USER_INFO + "WHERE Category = 3 ";
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    bool bUserNotExist = true;

                    //for role group user, which may have two or more records, we need iterate the members to  combine the role name 
                    MembershipUser u = GetUserFromReader(reader);
                    // Without ordering, repeated names may be far apart, which is why every
                    // collected user is checked.
                    foreach (MembershipUser muser in users)
                    {
                        if (u.UserName == muser.UserName)
                        {                           
                            CALLEDOR_MembershipUser tempUser = (CALLEDOR_MembershipUser)muser;
                            tempUser.AddRole(reader.GetString((int)enUserInfoColumn.RoleName));
                            bUserNotExist = false;
                            break;
                        }
                    }
                    if (bUserNotExist)
                    {
                        users.Add(u);
                    }
                }

            }
            catch (SqlException e)
            {
                m_log.Error(" SQL Exception : Can't get all AD user information. ", e);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                con.Close();
            }

            return users;
        }
        /// <summary>
        /// Looks a user up by name: the first row builds the user and every further row, one per
        /// extra role, adds its RoleName. Returns null when no row matches or a SqlException
        /// occurs; the password is not loaded.
        /// </summary>
        public MembershipUser GetUser(string username)
        {
            SqlConnection connection = new SqlConnection(m_connectionString);
            // Column list must stay identical to QUERY_USER_INFO_FROM_VIEW_USER_INFO because
            // GetUserFromReader reads by the enUserInfoColumn ordinals.
            SqlCommand command = new SqlCommand("SELECT UserName, RoleName, UserGuid, DomainName, FullName, [Password], MailAddress, PagerNumber, PhoneNumber, MSN, LastLoginTime, IsActivate, CreateTime, CreatorGuid, CMGuid, Category, ObjectGuid, BaseDN FROM v_UserInfo WHERE Username = @Username", connection);
            command.Parameters.Add("@Username", SqlDbType.NVarChar, 256).Value = username;      
            CALLEDOR_MembershipUser user = null;
            SqlDataReader reader = null;

            try
            {
                connection.Open();

                // The using block closes the reader before the finally block closes the
                // connection.
                using (reader = command.ExecuteReader())
                {
                    if (reader.HasRows == true)
                    {

                        // HasRows guarantees this first Read succeeds, so GetUserFromReader sees a
                        // positioned row.
                        reader.Read();
                        user = GetUserFromReader(reader);
                        //Same user name could have different role, add them to user collection
                        while (reader.Read())
                        {
                            user.AddRole(reader.GetString((int)enUserInfoColumn.RoleName));
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                m_log.Error(string.Format(" SQL Exception : Can't get user : {0} information by user name. ", username), ex);                
            }
            finally
            {
                connection.Close();
            }            
           
            return user;
        }

        /// <summary>
        /// Same lookup as GetUser but by UserGuid, and can also load the stored password into the
        /// user's modified-password slot when bWithPassword is true.
        /// </summary>
        public MembershipUser GetUserByGuid(object objUserGuid, bool bWithPassword)
        {
            SqlConnection connection = new SqlConnection(m_connectionString);
            SqlCommand command = new SqlCommand("SELECT UserName, RoleName, UserGuid, DomainName, FullName, [Password], MailAddress, PagerNumber, PhoneNumber, MSN, LastLoginTime, IsActivate, CreateTime, CreatorGuid, CMGuid, Category, ObjectGuid, BaseDN FROM v_UserInfo  WHERE UserGuid = @UserGuid ", connection);
            // ToString runs before the try block, so a null objUserGuid throws
            // NullReferenceException to the caller instead of being logged.
            command.Parameters.Add("@UserGuid", SqlDbType.Char, 36).Value = objUserGuid.ToString();            
            CALLEDOR_MembershipUser user = null;
            SqlDataReader reader = null;

            try
            {
                connection.Open();

                using (reader = command.ExecuteReader())
                {
                    if (reader.HasRows == true)
                    {
                        reader.Read();
                        // With bWithPassword true, UnEncodePassword runs here and under a
                        // non-Clear format its ProviderException is not caught, since only
                        // SqlException is.
                        user = GetUserFromReader(reader, bWithPassword);
                        //Same user name could have different role, add them to user collection
                        while (reader.Read())
                        {                            
                            user.AddRole(reader.GetString((int)enUserInfoColumn.RoleName));
                        }
                    }
                }
            }
            catch (SqlException ex)
            {             
                m_log.Error(string.Format("SQL Exception : Can't get user : {0} information by user guid.", objUserGuid.ToString()), ex);             
            }
            finally
            {
                connection.Close();
            }
           
            return user;
        }

        /// <summary>
        /// Convenience overload that never loads the password.
        /// </summary>
        public MembershipUser GetUserByGuid(object objUserGuid)
        {
            return GetUserByGuid(objUserGuid, false);
        }

        /// <summary>
        /// Maps the current reader row to a CALLEDOR_MembershipUser using the enUserInfoColumn
        /// ordinals. Only RoleName, LastLoginTime, IsActivate, CreateTime, CreatorGuid and CMGuid
        /// are checked for DBNull; a NULL in any other string column, or in Category, makes the
        /// typed getter throw.
        /// </summary>
        private CALLEDOR_MembershipUser GetUserFromReader(SqlDataReader reader, bool bWithPassword)
        {
           

            string pUserName        = reader.GetString((int)enUserInfoColumn.UserName);            
            // Defaults to empty so a user without a role still gets a non-null role name.
            string pRoleName        =(string.Empty);
            //Sometimes a user may not be assigned with a Role group yet, thus the value of pRole will be null
            if (reader.GetValue((int)enUserInfoColumn.RoleName) != DBNull.Value)
            {
                pRoleName = reader.GetString((int)enUserInfoColumn.RoleName);
            }
            string pUserGuid        = reader.GetString((int)enUserInfoColumn.UserGuid);
            string pDomainName      = reader.GetString((int)enUserInfoColumn.DomainName);
            string pFullName        = reader.GetString((int)enUserInfoColumn.FullName);
            string password         = reader.GetString((int)enUserInfoColumn.Password);
            string pMailAddress     = reader.GetString((int)enUserInfoColumn.MailAddress);
            string pPagerNumber     = reader.GetString((int)enUserInfoColumn.PagerNumber);
            string pPhoneNumber     = reader.GetString((int)enUserInfoColumn.PhoneNumber);
            string pMSN             = reader.GetString((int)enUserInfoColumn.MSN);
            int pCategory           = reader.GetInt32((int)enUserInfoColumn.Category);
            string pADObjectGuid    = reader.GetString((int)enUserInfoColumn.ObjectGuid);
            string pADBaseDN        = reader.GetString((int)enUserInfoColumn.BaseDN);
            
           
            
            DateTime pLastLoginTime;
            // A NULL LastLoginTime leaves DateTime.MinValue, which callers can treat as "never
            // logged in".
            pLastLoginTime = new DateTime();
            if (reader.GetValue((int)enUserInfoColumn.LastLoginTime) != DBNull.Value)
            {
                pLastLoginTime = reader.GetDateTime((int)enUserInfoColumn.LastLoginTime);
            }
            // A NULL IsActivate reads as inactive.
            bool pIsActivate = false;
            if (reader.GetValue((int)enUserInfoColumn.IsActivate) != DBNull.Value)
            {
                pIsActivate = reader.GetBoolean((int)enUserInfoColumn.IsActivate);
            }

            if (reader.GetValue((int)enUserInfoColumn.CreateTime) != DBNull.Value)
            {
                reader.GetDateTime((int)enUserInfoColumn.CreateTime);
            }
            
            // Empty strings stand in for NULL creator and CM GUIDs.
            string strCreatorGuid = "";
            if (reader.GetValue((int)enUserInfoColumn.CreatorGuid) != DBNull.Value)
            {
                strCreatorGuid = reader.GetString((int)enUserInfoColumn.CreatorGuid);
            }
            string strCmGuid = "";
            if (reader.GetValue((int)enUserInfoColumn.CMGuid) != DBNull.Value)
            {
                strCmGuid = reader.GetString((int)enUserInfoColumn.CMGuid);
            }


            
            // Name is the provider name set by base.Initialize, so each user records which
            // provider created it.
            CALLEDOR_MembershipUser u = new CALLEDOR_MembershipUser(
                                                            Name, pUserGuid, pUserName, pRoleName, pDomainName, pFullName, 
                                                            pMailAddress, pPhoneNumber, pPagerNumber, pMSN, pLastLoginTime,
                                                            pIsActivate, strCreatorGuid, strCmGuid, pCategory, pADObjectGuid, pADBaseDN);
            // The stored password is decoded only on request and put in the modified-password
            // slot, the same slot UpdateUserInfo reads when it writes a password.
            if (bWithPassword)
            {
                u.SetModifiedPwd(UnEncodePassword(password));
            }   
            // The stored object GUID is hex text; it is converted to bytes and wrapped in a Guid,
            // which needs exactly 16 bytes (otherwise ArgumentException) and reads the first three
            // groups little-endian, so the uppercase result is not simply the hex text with dashes
            // added.
            if(!string.IsNullOrEmpty(u.ADObjectGuid))
            {
                u.ADObjectGuid = new Guid(MemberShipProviderUtility.ConvertHexStringToByteArray(u.ADObjectGuid)).ToString().ToUpper();
            }
            return u;
        }

        /// <summary>
        /// Overload used by the listing methods and GetUser, which never load the password.
        /// </summary>
        private CALLEDOR_MembershipUser GetUserFromReader(SqlDataReader reader)
        {
            return GetUserFromReader(reader, false);
        }

        /// <summary>
        /// Deletes by account GUID through sp_DeleteUserAccount after confirming the account
        /// exists. Returns false when the account is not found, when the existence query fails, or
        /// when the delete throws; true once the procedure ran without an exception, whatever it
        /// affected.
        /// </summary>
        public bool DeleteUser(string strUserAccountGuid)
        {           
            if (IsUserExistByAccountGuid(strUserAccountGuid))
            {
                SqlConnection connection = new SqlConnection(m_connectionString);
                SqlCommand command = new SqlCommand("sp_DeleteUserAccount", connection);
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add("@UserGuid", SqlDbType.Char, 36).Value = strUserAccountGuid;
               
                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch(Exception ex)
                {
                    m_log.Error(string.Format(" SQL Exception : Can't delete user : {0}.", strUserAccountGuid), ex);                
                    return false;
                }
                finally
                {
                    connection.Close();
                }
                return true;
            }
            return false;            
        }

        /// <summary>
        /// Writes the editable fields of a CALLEDOR_MembershipUser back through one of two stored
        /// procedures, chosen by whether the password is included. Any other MembershipUser type
        /// makes the cast throw InvalidCastException, and a null user throws NullReferenceException
        /// at the existence check.
        /// </summary>
        public bool UpdateUserInfo(MembershipUser user, bool bUpdatePassword)
        {
            CALLEDOR_MembershipUser u = (CALLEDOR_MembershipUser)user;                       
            // Existence is checked by name and category, while the update procedures select the
            // row by UserGuid.
            if (IsUserExist(u.UserName, u.Category))
            {
                SqlConnection connection = new SqlConnection(m_connectionString);
                SqlCommand command = new SqlCommand();
                command.Connection = connection;

                // The procedure name and the @PWD parameter must follow the same flag; the
                // without-password procedure receives no @PWD.
                if (bUpdatePassword)
                {
                    command.CommandText = "sp_UpdateUserInfo";
                }
                else
                {
                    command.CommandText = "sp_UpdateUserInfoWithoutPwd";
                }
                
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.Add("@UserGuid", SqlDbType.Char, 36).Value = u.UserGuid;
                command.Parameters.Add("@FullName", SqlDbType.NVarChar, 64).Value = u.FullName;
                if (bUpdatePassword)
                {
                    // Takes the password set on the user object (SetModifiedPwd) and encodes it;
                    // under a non-Clear format EncodePassword throws before the try block.
                    command.Parameters.Add("@PWD", SqlDbType.NVarChar, 256).Value = EncodePassword(u.GetModifiedPwd());
                }
                command.Parameters.Add("@MailAddress", SqlDbType.NVarChar, 256).Value = u.MailAddress;
                command.Parameters.Add("@PhoneNumber", SqlDbType.NVarChar, 256).Value = u.PhoneNumber;
                command.Parameters.Add("@PageNumber", SqlDbType.NVarChar, 256).Value = u.PagerNumber;
                command.Parameters.Add("@MSN", SqlDbType.NVarChar, 256).Value = u.MSN;
                command.Parameters.Add("@IsEnable", SqlDbType.Bit).Value = u.IsActivate;

                try
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Don't need to throw this exception.
                    m_log.Error(string.Format("SQL Exception : Can't update user : {0} information. ", u.UserName), ex);                    
                    // Every exception is logged and turned into false so callers only see the
                    // boolean.
                    return false;
                }
                finally
                {
                    connection.Close();
                }
                return true;
            }
            // Reached only when the existence check failed, which includes a SqlException inside
            // IsUserExist.
            m_log.Warn(string.Format("SQL Exception : User : {0} is not exist in database. ", u.UserName));            
            return false;
        }

        /// <summary>
        /// True when v_UserInfo has a row with this user name and category; false when none matches
        /// or a SqlException occurs, so a database error reads the same as "not found".
        /// </summary>
        public bool IsUserExist(string strAccountID, int iCategory)
        {         
            SqlConnection connection = new SqlConnection(m_connectionString);
            SqlCommand command = new SqlCommand("SELECT Username FROM v_UserInfo WHERE Username = @strAccountID AND Category = @iCategory ", connection);
            command.Parameters.Add("@strAccountID", SqlDbType.NVarChar, 64).Value = strAccountID;            
            command.Parameters.Add("@iCategory", SqlDbType.Int).Value = iCategory;
            SqlDataReader reader = null;
            bool bRet = false;

            try
            {
                connection.Open();

                // SingleRow is enough because only presence matters; HasRows already decides the
                // result.
                reader = command.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();
                    bRet = true;
                }
                else
                {
                    bRet = false;
                }

            }
            catch (SqlException ex)
            {
                m_log.Error(string.Format("SQL Exception : Search user {0} error. ", strAccountID), ex);                
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                
                connection.Close();
            }
           
            return bRet;          
        }

        /// <summary>
        /// Same presence check as IsUserExist but keyed on UserGuid; a SqlException also yields
        /// false.
        /// </summary>
        public bool IsUserExistByAccountGuid(string strAccountGUID)
        {            
            SqlConnection connection = new SqlConnection(m_connectionString);
            SqlCommand command = new SqlCommand("SELECT Username FROM v_UserInfo WHERE UserGuid = @strAccountGUID ", connection);
            command.Parameters.Add("@strAccountGUID", SqlDbType.Char, 36).Value = strAccountGUID;            
            SqlDataReader reader = null;
            bool bRet = false;

            try
            {
                connection.Open();

                reader = command.ExecuteReader(CommandBehavior.SingleRow);

                if (reader.HasRows)
                {
                    reader.Read();
                    bRet = true;
                }
                else
                {
                    bRet = false;
                }

            }
            catch (SqlException ex)
            {
                m_log.Error(string.Format("SQL Exception : Search user {0} error. ", strAccountGUID), ex);                            
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                connection.Close();
            }            
            return bRet;            
        }

        /// <summary>
        /// Sets the activation flag through sp_ActivateAccount, keyed by account ID rather than
        /// GUID. Only SqlException is caught and turned into false; other exceptions reach the
        /// caller, and true means the procedure ran, not that a row changed.
        /// </summary>
        public bool ActivateUserAccount(string strAccountID, bool bIsActivate)
        {
            
            SqlConnection connection = new SqlConnection(m_connectionString);
            SqlCommand command = new SqlCommand("sp_ActivateAccount", connection);
            command.Parameters.Add("@AccountID", SqlDbType.NVarChar, 64).Value = strAccountID;
            command.Parameters.Add("@IsActivate", SqlDbType.Bit).Value = bIsActivate;
            command.CommandType = CommandType.StoredProcedure;

            try
            {
                connection.Open();
                command.ExecuteNonQuery();                
            }
            catch (SqlException ex)
            {
                m_log.Error(string.Format(" SQL Exception : Activate user {0} error. ", strAccountID), ex);                
                return false;
            }
            finally
            {
                connection.Close();
            }
            return true;
        }
        
        /// <summary>
        /// Returns defaultValue for a null or empty setting, otherwise the setting itself.
        /// </summary>
        private string GetConfigValue(string configValue, string defaultValue)
        {
            if (string.IsNullOrEmpty(configValue))
            {
                return defaultValue;                
            }                    
            return configValue;
        }

        /// <summary>
        /// Challenge-based login: the stored password of an active user is passed with the
        /// challenge to CALLEDORHashAlgorithm.GetHMACMD5Hash, and the caller's password string must
        /// equal that result by ordinal comparison. Unlike most methods here, database exceptions
        /// are not caught and reach the caller.
        /// </summary>
        public bool ValidateUser(string username, string password, string challenge)
        {
            m_log.InfoFormat(" ==> begin validate user, {0}, information.", username);          
            using (SqlConnection connection = new SqlConnection(m_connectionString))
            {
                connection.Open();
                // IsActivate = 1 makes deactivated or NULL-flag users fail validation as if they
                // did not exist.
                SqlCommand command = new SqlCommand("SELECT UserGuid, UserName, [Password]" + 
                                                    "FROM v_UserInfo WHERE Username = @Username and IsActivate = 1", connection);
                command.Parameters.Add("@Username", SqlDbType.NVarChar, 64).Value = username;
                        
                // With SingleRow only the first matching row is read, which is enough since every
                // row of a user carries the same GUID and password.
                using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow))
                {
                    if (reader.HasRows)
                    {
                        reader.Read();
                        string strUserGuid = reader.GetString((int)enUserPasswordColumn.UserGuid);
                        string password_md5 = reader.GetString((int)enUserPasswordColumn.Password);
                        // The stored column value is used directly as the hash input, with no call
                        // to UnEncodePassword.
                        string hashpd = CALLEDORHashAlgorithm.GetHMACMD5Hash(password_md5, challenge);
                        if (hashpd.Equals(password))
                        {
                            // The reader is closed before UpdateLastLogonTime, which opens a
                            // second connection for its own UPDATE.
                            reader.Close();
                            // Failures in this update are only logged, so a correct response still
                            // returns true.
                            UpdateLastLogonTime(strUserGuid);
                            return true;
                        }
                    }
                }
            }
            // Reached for an unknown name, an inactive user or a mismatched hash; the three cases
            // are not distinguished.
            return false;
        }

        /// <summary>
        /// Stamps LastLoginTime with the server's local DateTime.Now, writing to the tb_UserInfo
        /// table directly rather than the view; every exception is logged as a warning and
        /// swallowed.
        /// </summary>
        public void UpdateLastLogonTime(string strUserGuid)
        {
            SqlConnection connection = new SqlConnection(m_connectionString);
            try
            {
                connection.Open();
                SqlCommand command = new SqlCommand("UPDATE tb_UserInfo SET LastLoginTime = @LastLoginDate WHERE UserGuid = @UserGuid", connection);
                command.Parameters.Add("@LastLoginDate", SqlDbType.DateTime).Value = DateTime.Now;
                command.Parameters.Add("@UserGuid", SqlDbType.Char, 36).Value = strUserGuid;
                command.ExecuteNonQuery();                
            }
            catch (Exception ex)
            {
                m_log.Warn(string.Format("UpdateLastLogonTime({0}) failed.", strUserGuid), ex);
                // Don't need to throw this exception.                
            }
            finally
            {
                connection.Close();
            }
        }
       
        /// <summary>
        /// Under Clear the password is returned unchanged, e.g. "abc" is stored as "abc"; any other
        /// format throws ProviderException, so this is the point to extend if another format is
        /// supported.
        /// </summary>
        private string EncodePassword(string password)
        {
            switch (PasswordFormat)
            {
                case MembershipPasswordFormat.Clear:        
                    break;
                default:
                    throw new ProviderException("Unsupported password format.");
            }
            return password;
        }

        /// <summary>
        /// Inverse of EncodePassword: identity under Clear, ProviderException for any other format.
        /// </summary>
        private string UnEncodePassword(string encodedPassword)
        {
            string password = encodedPassword;
           
            switch (PasswordFormat)
            {
                case MembershipPasswordFormat.Clear:
                    break;
                default:
                    throw new ProviderException("Unsupported password format.");
            }

            return password;
        }

        /// <summary>
        /// Loads log4net settings from the file path returned by
        /// MemberShipProviderUtility.GetLoggerLocation; called once at the end of Initialize.
        /// </summary>
        private void InitLog4net()
        {
            log4net.Config.XmlConfigurator.Configure(new FileInfo(MemberShipProviderUtility.GetLoggerLocation()));
        }

        #region Useless APIS
        
        /// <summary>
        /// The standard MembershipProvider methods below all throw NotSupportedException, so calls
        /// through the static Membership class fail; callers use the provider's own methods such as
        /// UpdateUserInfo, DeleteUser(string) and ValidateUser with a challenge.
        /// </summary>
        public override void UpdateUser(MembershipUser user)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Distinct from the public one-argument GetUser and from GetUserByGuid, which hold the
        /// working lookups.
        /// </summary>
        public override MembershipUser GetUser(object objUserGuid, bool userIsOnline)
        {
            throw new NotSupportedException();
        }

        /* Password */
        public override bool ChangePassword(string username, string oldPwd, string newPwd)
        {
            throw new NotSupportedException();
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPwdQuestion, string newPwdAnswer)
        {
            throw new NotSupportedException();
        }

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, 
                                                    bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            throw new NotSupportedException();
        }

        public override int GetNumberOfUsersOnline()
        {
            throw new NotSupportedException();
        }

        public override string GetPassword(string username, string answer)
        {
            throw new NotSupportedException();
        }

        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The two-argument form throws; logins go through the three-argument ValidateUser, which
        /// needs a challenge.
        /// </summary>
        public override bool ValidateUser(string username, string password)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }
        public override bool UnlockUser(string username)
        {
            throw new NotSupportedException();
        }

        public override string GetUserNameByEmail(string email)
        {
            throw new NotSupportedException();
        }

        public override string ResetPassword(string username, string answer)
        {
            throw new NotSupportedException();
        }

        
        #endregion
       
    }
}
