/*
 * Drives the web console against the shared database and the running host: signing in through a
 * challenge and answer, the membership and role providers, and the widget settings handlers.
 * WebConsole.Provider reads the web app's Web.Config and builds a provider the way the site would,
 * so the provider tests run on the same settings as the live console. The tests share server
 * state: the root account and its password, and rows written to the database. Each test names the
 * users, roles and setting types it creates with random suffixes or values, and deletes most of
 * them again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web.Security;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.RoleManager;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.WidgetConfigQueryModule;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CALLEDOR.Tests
{
    /// <summary>The web console's pieces as the host joins them, on the shared database.</summary>
    public static class WebConsole
    {
        /// <summary>A provider of Web.Config's &lt;membership&gt; or &lt;roleManager&gt;, initialized from its settings.</summary>
        public static T Provider<T>(string section) where T : System.Configuration.Provider.ProviderBase, new()
        {
            Assert.NotNull(Database.Shared);
            Assert.NotNull(Install.Folder);
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(Database.RepoRoot, "server", "WebUI", "WebApp", "Web.Config"));
            // Only the first add element under the section's providers is read, so a section that
            // lists several providers is tested through its first one.
            XmlElement add = (XmlElement)config.SelectSingleNode("/configuration/system.web/" + section + "/providers/add");
            // The type attribute must begin with T's full name and the product's assembly, so a
            // config naming another class fails here instead of giving T that class's settings.
            Assert.StartsWith(typeof(T).FullName + ", AlmeZo.CALLEDOR", add.GetAttribute("type"));
            NameValueCollection settings = new NameValueCollection();
            // name and type are used directly; every other attribute becomes a setting keyed by
            // its attribute name, just as the host would pass it to Initialize.
            foreach (XmlAttribute a in add.Attributes)
                if (a.Name != "name" && a.Name != "type") settings[a.Name] = a.Value;
            T provider = new T();
            provider.Initialize(add.GetAttribute("name"), settings);
            return provider;
        }

        /// <summary>
        /// Turns a clear password into the MD5 form that the tests store and that key the sign-in
        /// answers.
        /// </summary>
        public static string Md5(string s) { return CALLEDORHashAlgorithm.GetMD5Hash(s); }
    }

    public class SignInTests
    {
        /// <summary>Asks Login.aspx for a challenge and answers it; gives the answer's body.</summary>
        internal static string SignIn(ref string cookie, string user, string password, out int status)
        {
            // A request with no query gives a fresh challenge of 32 lowercase hex characters and
            // opens or keeps a session in cookie; the answer must go back on that same cookie.
            string challenge = WebHost.Console.Get("Login.aspx", "", ref cookie, out status);
            Assert.Equal(200, status);
            Assert.Matches("^[0-9a-f]{32}$", challenge);
            // The answer is the HMAC-MD5 of the challenge, computed with the password's MD5, so
            // the password itself never travels; status reports the second request only.
            string answer = CALLEDORHashAlgorithm.GetHMACMD5Hash(WebConsole.Md5(password), challenge);
            return WebHost.Console.Get("Login.aspx", "user=" + user + "&password=" + answer, ref cookie, out status);
        }

        [Fact]
        public void SignInOpensTheWidgetSettingsThenSignOutCloses()
        {
            string cookie = null;
            int status;
            WebHost.Console.Get("Login.aspx", "", ref cookie, out status);
            // Keeps the pre-sign-in session so the test can check that it gains nothing from the
            // sign-in.
            string earlier = cookie; // a session opened before the sign-in, which anybody can open
            Assert.Equal("OK", SignIn(ref cookie, "root", "calledor", out status));
            // A successful sign-in hands out a new session value rather than promoting the old
            // one, so the earlier cookie stays signed out.
            Assert.NotEqual(earlier, cookie);
            Assert.Equal("Signed out", WebHost.Console.Get("GetConfigHandler.ashx", "Type=1", ref earlier, out status));
            Assert.StartsWith("[", WebHost.Console.Get("GetConfigHandler.ashx", "Type=1", ref cookie, out status));

            // Rebuilds the cookie under the ASP_NET_SessionId name from the value after the first
            // '='; for a cookie "X=abc" this gives "ASP_NET_SessionId=abc", and the handler
            // accepts it as the same session.
            string widget = "ASP_NET_SessionId=" + cookie.Split('=')[1];
            Assert.StartsWith("[", WebHost.Console.Get("GetConfigHandler.ashx", "Type=1", ref widget, out status));

            // Signing out through one cookie form also closes the other, since both carry the same
            // session value.
            Assert.Equal("Signed out", WebHost.Console.Get("SignOut.aspx", "", ref cookie, out status));
            Assert.Equal("Signed out", WebHost.Console.Get("GetConfigHandler.ashx", "Type=1", ref widget, out status));
        }

        [Fact]
        public void WrongPasswordUnknownUserAndReusedChallengeFail()
        {
            string cookie = null;
            int status;
            // A wrong password answers FAILURE with status 403, and an unknown user fails the same
            // way.
            Assert.Equal("FAILURE", SignIn(ref cookie, "root", "wrong", out status));
            Assert.Equal(403, status);
            Assert.Equal("FAILURE", SignIn(ref cookie, "nobody", "calledor", out status));
            // No new challenge was fetched after the last attempt, so this answer has no open
            // challenge to match and fails.
            Assert.Equal("FAILURE", WebHost.Console.Get("Login.aspx", "user=root&password=x", ref cookie, out status));
            // Three failed attempts leave the session without access to the settings handler.
            Assert.Equal("Signed out", WebHost.Console.Get("GetConfigHandler.ashx", "Type=1", ref cookie, out status));
        }
    }

    public class MembershipProviderTests
    {
        /// <summary>
        /// xUnit makes a new instance for each fact, so every test gets its own provider and an
        /// 8-hex-character name such as "u3f9a12bc".
        /// </summary>
        readonly CALLEDOR_MembershipProvider provider = WebConsole.Provider<CALLEDOR_MembershipProvider>("membership");
        readonly string name = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void SqlUserLifecycle()
        {
            MembershipCreateStatus status;
            CALLEDOR_MembershipUser user = (CALLEDOR_MembershipUser)provider.CALLEDOR_CreateSqlUser(name, WebConsole.Md5("pw"), "Full", "a@b", "1", "2", "msn", "", "", true, out status);
            Assert.Equal(MembershipCreateStatus.Success, status);
            // A second create with the same name returns null and reports DuplicateUserName
            // instead of throwing.
            Assert.Null(provider.CALLEDOR_CreateSqlUser(name, WebConsole.Md5("pw"), "", "", "", "", "", "", "", true, out status));
            Assert.Equal(MembershipCreateStatus.DuplicateUserName, status);
            Assert.Equal(name, ((CALLEDOR_MembershipUser)provider.GetUserByGuid(user.UserGuid)).UserName);
            Assert.True(provider.IsUserExist(name, (int)AccountCategoryType.LOCAL_USER));
            // ValidateUser takes an answer and the challenge it was built on, as in the login
            // exchange; here the test picks the challenge "c1" itself.
            Assert.True(provider.ValidateUser(name, CALLEDORHashAlgorithm.GetHMACMD5Hash(WebConsole.Md5("pw"), "c1"), "c1"));
            // A successful validation records a login time, so LastLoginTime no longer prints as a
            // default DateTime.
            Assert.NotEqual(new DateTime().ToString(), ((CALLEDOR_MembershipUser)provider.GetUser(name)).LastLoginTime);

            user.FullName = "Changed";
            user.SetModifiedPwd(WebConsole.Md5("pw2"));
            // Passing true writes the password set by SetModifiedPwd; the read-back needs
            // GetUserByGuid with true to return it.
            Assert.True(provider.UpdateUserInfo(user, true));
            Assert.Equal(WebConsole.Md5("pw2"), ((CALLEDOR_MembershipUser)provider.GetUserByGuid(user.UserGuid, true)).GetModifiedPwd());
            user.FullName = "Again";
            // Passing false saves only the other fields, here the new full name.
            Assert.True(provider.UpdateUserInfo(user, false));
            Assert.Equal("Again", ((CALLEDOR_MembershipUser)provider.GetUser(name)).FullName);

            // A deactivated account fails validation even with the right answer, and reactivating
            // restores it; each attempt uses a fresh challenge.
            Assert.True(provider.ActivateUserAccount(name, false));
            Assert.False(provider.ValidateUser(name, CALLEDORHashAlgorithm.GetHMACMD5Hash(WebConsole.Md5("pw2"), "c2"), "c2"));
            Assert.True(provider.ActivateUserAccount(name, true));
            Assert.True(provider.ValidateUser(name, CALLEDORHashAlgorithm.GetHMACMD5Hash(WebConsole.Md5("pw2"), "c3"), "c3"));

            Assert.True(provider.DeleteUser(user.UserGuid));
            Assert.Null(provider.GetUser(name));
            // Deleting a GUID that no longer exists returns false rather than throwing.
            Assert.False(provider.DeleteUser(user.UserGuid));
        }

        [Fact]
        public void AdUsersAndLists()
        {
            MembershipCreateStatus status;
            string objectGuid = "0123456789ABCDEF0123456789ABCDEF";
            CALLEDOR_MembershipUser ad = (CALLEDOR_MembershipUser)provider.CALLEDOR_CreateADUser(name, null, "AD user", "", "", true, "CORP", objectGuid, "DC=corp", out status);
            Assert.Equal(MembershipCreateStatus.Success, status);
            // The 32 hex characters become 16 bytes, and Guid(byte[]) reads the first three groups
            // little-endian: "0123456789ABCDEF..." gives "67452301-AB89-EFCD-0123-456789ABCDEF",
            // stored upper-case.
            Assert.Equal(new Guid(MemberShipProviderUtility.ConvertHexStringToByteArray(objectGuid)).ToString().ToUpper(), ad.ADObjectGuid);
            Assert.Equal("DC=corp", ad.ADBaseDN);

            Assert.Contains(name, provider.GetAllADUser().Cast<MembershipUser>().Select(u => u.UserName));
            // The AD list holds only AD accounts, so the local root account is absent.
            Assert.DoesNotContain("root", provider.GetAllADUser().Cast<MembershipUser>().Select(u => u.UserName));
            int total;
            Assert.Contains("root", provider.GetAllUsers(0, 10, out total).Cast<MembershipUser>().Select(u => u.UserName));
            List<string> ascending = provider.GetAllUsersOrderByUserName(true).Cast<MembershipUser>().Select(u => u.UserName).ToList();
            // Paging is zero-based over the ascending name order: page 1 of size 1 is the second
            // name, and total counts every user, not just the page.
            Assert.Equal(ascending.Skip(1).Take(1), provider.GetAllUsers(1, 1, out total).Cast<MembershipUser>().Select(u => u.UserName));
            Assert.Equal(ascending.Count, total);
            // The name order ignores case: sorting the list by lower-cased name leaves it
            // unchanged.
            Assert.Equal(ascending.OrderBy(n => n.ToLowerInvariant(), StringComparer.Ordinal), ascending);
            Assert.Equal("CORP", ((CALLEDOR_MembershipUser)provider.GetAllUsersOrderByDomainName(false).Cast<MembershipUser>().First()).DomainName);
            // Removes the AD user so the shared database does not keep it.
            Assert.True(provider.DeleteUser(ad.UserGuid));
        }
    }

    public class RoleProviderTests
    {
        readonly CALLEDOR_RoleProvider roles = WebConsole.Provider<CALLEDOR_RoleProvider>("roleManager");
        readonly CALLEDOR_MembershipProvider users = WebConsole.Provider<CALLEDOR_MembershipProvider>("membership");
        readonly string id = Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void RoleLifecycleWithMenusAndUsers()
        {
            string role = "r" + id, user = "u" + id;
            MembershipCreateStatus status;
            users.CALLEDOR_CreateSqlUser(user, WebConsole.Md5("pw"), "", "", "", "", "", "", "", true, out status);
            // The role starts with two menu entries; they are read back at the next steps through
            // the role's GUID.
            roles.CreateRole(role, "B description", "", "", AccountCategoryType.Customized, AccountType.Group, new List<string> { "dash", "logs" });
            Assert.True(roles.RoleExists(role));
            CALLEDOR_Role info = roles.GetRoleInfoByID(role);
            Assert.True(roles.RoleExistsByGuid(info.AccountGuid.ToString()));
            // Menus are sorted before comparing, so the order in which they come back does not
            // matter.
            Assert.Equal(new[] { "dash", "logs" }, roles.GetRoleInfoByGuid(info.AccountGuid.ToString()).GetAclMenuList(Database.Shared.ConnectionString).OrderBy(m => m));
            Assert.Contains(role, roles.GetAllRoles());
            List<string> byName = roles.GetAllRolesInfoOrderByRoleName(false).Select(r => r.RoleName).ToList();
            // Descending name order also ignores case.
            Assert.Equal(byName.OrderByDescending(n => n.ToLowerInvariant(), StringComparer.Ordinal), byName);
            Assert.Contains(role, roles.GetAllRolesInfoOrderByDescription(true).Select(r => r.RoleName));

            roles.AddUsersToRoles(new[] { user }, new[] { role });
            Assert.True(roles.IsUserInRole(user, role));
            Assert.Equal(new[] { role }, roles.GetRolesForUser(user));
            Assert.Equal(new[] { user }, roles.GetUsersInRole(role));
            Assert.Equal(new[] { user }, roles.FindUsersInRole(role, user));
            // The user's role is found by GUID string, the same form DeleteRole takes below.
            Assert.Equal(info.AccountGuid.ToString(), roles.GetRoleGuidForUser(user));
            // Role membership is visible from the membership side as well, through the user's
            // RoleNames.
            Assert.Contains(role, ((CALLEDOR_MembershipUser)users.GetUser(user)).RoleNames);

            info.Description = "A description";
            info.AclMenuList = new List<string> { "logs" };
            // The menu list shrinks to "logs" in the same update; only the description is read
            // back.
            Assert.True(roles.UpdateRoleInfo(info));
            Assert.Equal("A description", roles.GetRoleInfoByID(role).Description);

            // The plural and single-user paths are both tested, each undoing a membership.
            roles.RemoveUsersFromRoles(new[] { user }, new[] { role });
            Assert.Empty(roles.GetRolesForUser(user));
            roles.AddUserToRole(user, role);
            roles.RemoveUserFromRole(user, role);
            Assert.False(roles.IsUserInRole(user, role));
            Assert.True(roles.DeleteRole(info.AccountGuid.ToString()));
            Assert.False(roles.RoleExists(role));
        }

        [Fact]
        public void DuplicateRoleIsRefused()
        {
            // The super users role is expected to exist already, so creating it again throws
            // ProviderException.
            Assert.Throws<System.Configuration.Provider.ProviderException>(() =>
                roles.CreateRole(Global.ROLE_ID_SUPER_USERS, "", "", "", AccountCategoryType.System, AccountType.Group, null));
        }
    }

    public class WidgetConfigTests
    {
        [Fact]
        public void SettingsAsJsonWithAndWithoutPasswords()
        {
            Assert.NotNull(Database.Shared);
            // Random.Next(30000) gives 0 to 29999, so type lies between 100 and 30099 and fits a
            // short.
            short type = (short)(100 + new Random().Next(30000));
            ServerSettingController controller = new ServerSettingController();
            // Loads the existing rows first, so the commit adds this type without dropping the
            // others.
            controller.RetrieveDataFromDatabase();
            controller.SetServerSettings(new[] { new ServerSetting { Type = type, Host = "127.0.0.1", Port = 4343, Username = "sps", Password = "secret", Others = "{\"a\":1}" } });
            controller.CommitToDatabase();

            string cookie = null;
            int status;
            string challenge = WebHost.Console.Get("Login.aspx", "", ref cookie, out status);
            // The same challenge and answer exchange as SignIn, written inline; the handlers below
            // need the signed-in session.
            WebHost.Console.Get("Login.aspx", "user=root&password=" + CALLEDORHashAlgorithm.GetHMACMD5Hash(WebConsole.Md5("calledor"), challenge), ref cookie, out status);
            JArray settings = JArray.Parse(WebHost.Console.Get("GetConfigHandler.ashx", "Type=" + type, ref cookie, out status));
            Assert.Equal("sps", (string)settings[0]["Username"]);
            Assert.Equal(1, (int)settings[0]["Others"]["a"]);
            // The plain handler leaves the password out, while Others comes back parsed as a JSON
            // object.
            Assert.Null(settings[0]["Password"]);

            // The security handler includes the password but refuses a request that comes from a
            // non-local address, given here as the last argument.
            JArray secure = JArray.Parse(WebHost.Console.Get("GetSecurityConfigHandler.ashx", "Type=" + type, ref cookie, out status));
            Assert.Equal("secret", (string)secure[0]["Password"]);
            Assert.Equal("FAILURE. This is not a local request!",
                WebHost.Console.Get("GetSecurityConfigHandler.ashx", "Type=" + type, ref cookie, out status, "192.0.2.10").Trim());

            // Saving again keeps the unchanged password; rows not touched are removed.
            ServerSettingController again = new ServerSettingController();
            again.RetrieveDataFromDatabase();
            ServerSetting[] stored;
            // Reads back the rows stored under this type, whose first row is the one written
            // above.
            again.GetServerSettings(type, out stored);
            stored[0].Password = "\x01\x01\x01\x01\x01\x01";
            stored[0].Port = 4444;
            again.SetServerSettings(stored);
            again.RemoveUnchangedRows(type);
            again.CommitToDatabase();
            secure = JArray.Parse(WebHost.Console.Get("GetSecurityConfigHandler.ashx", "Type=" + type, ref cookie, out status));
            // The port comes back as the string "4444", and the password stays the one stored
            // first.
            Assert.Equal("4444", (string)secure[0]["Port"]);
            Assert.Equal("secret", (string)secure[0]["Password"]);
        }
    }
}
