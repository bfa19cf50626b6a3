using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Provider;
using System.Linq;
using System.Web.Security;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.RoleManager;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the console's user-management pages do through the membership and role providers of the
    /// configuration (App.config, as Web.Config): SQL and AD users, the user lists, lookups, sign-in checks, updates,
    /// (de)activation, a role with menus and its users, and the deletions. A repeat within the same second meets the
    /// users and role of the first run: the providers' refusals are printed and the example goes on.
    /// </summary>
    static class Providers
    {
        static string Names(System.Collections.IEnumerable users)
        {
            return string.Join(", ", users.Cast<CALLEDOR_MembershipUser>().Select(u => u.UserName + (u.DomainName == "" ? "" : " (" + u.DomainName + ")")));
        }

        public static void Run()
        {
            CALLEDOR_MembershipProvider users = (CALLEDOR_MembershipProvider)Membership.Provider;
            CALLEDOR_RoleProvider roles = (CALLEDOR_RoleProvider)Roles.Provider;
            string tag = DateTime.Now.ToString("HHmmss");
            string alice = "alice" + tag, bob = "bob" + tag, carol = "carol" + tag, role = "Operators" + tag;

            MembershipCreateStatus status;
            users.CALLEDOR_CreateSqlUser(alice, CALLEDORHashAlgorithm.GetMD5Hash("alice-pw"), "Alice", "alice@example.com", "", "", "", "", "", true, out status);
            Console.WriteLine("create {0}: {1}", alice, status);
            users.CALLEDOR_CreateSqlUser(bob, CALLEDORHashAlgorithm.GetMD5Hash("bob-pw"), "Bob", "bob@example.com", "", "", "", "", "", true, out status);
            Console.WriteLine("create {0}: {1}", bob, status);
            users.CALLEDOR_CreateADUser(carol, null, "Carol", "", "", true, "CORP", Guid.NewGuid().ToString("N").ToUpper(), "DC=corp,DC=local", out status);
            Console.WriteLine("create AD user {0}: {1}", carol, status);

            Console.WriteLine("users by name: {0}", Names(users.GetAllUsersOrderByUserName(true)));
            Console.WriteLine("users by domain: {0}", Names(users.GetAllUsersOrderByDomainName(false)));
            Console.WriteLine("AD users: {0}", Names(users.GetAllADUser()));
            int total;
            Console.WriteLine("GetAllUsers(page 0, size 2): {0} (of {1} users)", Names(users.GetAllUsers(0, 2, out total)), total);

            CALLEDOR_MembershipUser user = (CALLEDOR_MembershipUser)users.GetUser(alice);
            Console.WriteLine("{0} by name: {1}, {2}; by GUID {3}: {4}; with its password: {5}", alice, user.FullName, user.MailAddress, user.UserGuid,
                ((CALLEDOR_MembershipUser)users.GetUserByGuid(user.UserGuid)).UserName, ((CALLEDOR_MembershipUser)users.GetUserByGuid(user.UserGuid, true)).GetModifiedPwd());
            Console.WriteLine("exists: {0} by name, {1} by GUID; nobody{2} exists: {3}", users.IsUserExist(alice, (int)AccountCategoryType.LOCAL_USER),
                users.IsUserExistByAccountGuid(user.UserGuid), tag, users.IsUserExist("nobody" + tag, (int)AccountCategoryType.LOCAL_USER));

            // The sign-in page's check: the browser answers a challenge with HMAC-MD5(challenge, MD5(password)).
            Func<string, bool> validate = password =>
            {
                string challenge = Guid.NewGuid().ToString("N");
                return users.ValidateUser(alice, CALLEDORHashAlgorithm.GetHMACMD5Hash(CALLEDORHashAlgorithm.GetMD5Hash(password), challenge), challenge);
            };
            Console.WriteLine("validate {0}: right password {1}, wrong password {2}", alice, validate("alice-pw"), validate("wrong"));
            user.FullName = "Alice Example";
            Console.WriteLine("updated without password: {0}, full name now {1}", users.UpdateUserInfo(user, false), ((CALLEDOR_MembershipUser)users.GetUser(alice)).FullName);
            user.SetModifiedPwd(CALLEDORHashAlgorithm.GetMD5Hash("alice-pw2"));
            Console.WriteLine("updated with a new password: {0}; validate with it {1}, with the old one {2}", users.UpdateUserInfo(user, true), validate("alice-pw2"), validate("alice-pw"));
            Console.WriteLine("deactivated: {0}; validate {1}", users.ActivateUserAccount(alice, false), validate("alice-pw2"));
            Console.WriteLine("activated: {0}; validate {1}", users.ActivateUserAccount(alice, true), validate("alice-pw2"));
            users.UpdateLastLogonTime(user.UserGuid);
            Console.WriteLine("last logon: {0}", ((CALLEDOR_MembershipUser)users.GetUser(alice)).LastLoginTime);

            string connection = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    roles.CreateRole(role, "Example operators", "", "", AccountCategoryType.Customized, AccountType.Group, new List<string> { "dash", "logs" });
                    Console.WriteLine("role {0} created", role);
                }
                catch (ProviderException e)
                {
                    Console.WriteLine("role {0} again: {1}", role, e.Message);
                }
            }
            CALLEDOR_Role info = roles.GetRoleInfoByID(role);
            string roleGuid = info.AccountGuid.ToString();
            Console.WriteLine("role {0}, menus: {1}; exists {2}, by GUID {3}; all roles: {4}", role, string.Join(", ", info.GetAclMenuList(connection)),
                roles.RoleExists(role), roles.RoleExistsByGuid(roleGuid), string.Join(", ", roles.GetAllRoles()));
            roles.AddUsersToRoles(new[] { alice }, new[] { role });
            foreach (string name in new[] { alice, bob })
                Console.WriteLine("roles of {0}: [{1}]", name, string.Join(", ", roles.GetRolesForUser(name)));
            Console.WriteLine("users in {0}: {1}; {2} in it: {3}; found: {4}; {2}'s role GUID {5}", role, string.Join(", ", roles.GetUsersInRole(role)), alice,
                roles.IsUserInRole(alice, role), string.Join(", ", roles.FindUsersInRole(role, alice)), roles.GetRoleGuidForUser(alice));
            info.Description = "Operators of the example";
            info.AclMenuList = new List<string> { "logs" };
            Console.WriteLine("role updated: {0}; now {1}, menus {2}", roles.UpdateRoleInfo(info), roles.GetRoleInfoByGuid(roleGuid).Description,
                string.Join(", ", roles.GetRoleInfoByGuid(roleGuid).GetAclMenuList(connection)));
            Console.WriteLine("roles by name: {0}", string.Join(", ", roles.GetAllRolesInfoOrderByRoleName(true).Select(r => r.RoleName)));
            Console.WriteLine("roles by description: {0}", string.Join(", ", roles.GetAllRolesInfoOrderByDescription(true).Select(r => r.Description)));
            roles.RemoveUsersFromRoles(new[] { alice }, new[] { role });
            Console.WriteLine("{0} removed from {1}: roles [{2}]", alice, role, string.Join(", ", roles.GetRolesForUser(alice)));
            Console.WriteLine("role deleted: {0}, exists {1}", roles.DeleteRole(roleGuid), roles.RoleExists(role));
            foreach (string name in new[] { bob, carol })
                Console.WriteLine("{0} deleted: {1}", name, users.DeleteUser(((CALLEDOR_MembershipUser)users.GetUser(name)).UserGuid));
        }
    }
}
