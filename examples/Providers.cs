using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web.Security;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.RoleManager;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the console's user-management pages do through the membership and role providers of the
    /// configuration (App.config, as Web.Config): two users, the user list, sign-in checks, a role with menus.
    /// </summary>
    static class Providers
    {
        public static void Run()
        {
            CALLEDOR_MembershipProvider users = (CALLEDOR_MembershipProvider)Membership.Provider;
            CALLEDOR_RoleProvider roles = (CALLEDOR_RoleProvider)Roles.Provider;
            string tag = DateTime.Now.ToString("HHmmss");
            string alice = "alice" + tag, bob = "bob" + tag, role = "Operators" + tag;

            MembershipCreateStatus status;
            users.CALLEDOR_CreateSqlUser(alice, CALLEDORHashAlgorithm.GetMD5Hash("alice-pw"), "Alice", "alice@example.com", "", "", "", "", "", true, out status);
            Console.WriteLine("create {0}: {1}", alice, status);
            users.CALLEDOR_CreateSqlUser(bob, CALLEDORHashAlgorithm.GetMD5Hash("bob-pw"), "Bob", "bob@example.com", "", "", "", "", "", true, out status);
            Console.WriteLine("create {0}: {1}", bob, status);

            Console.WriteLine("users by name:");
            foreach (CALLEDOR_MembershipUser user in users.GetAllUsersOrderByUserName(true))
                Console.WriteLine("  {0} ({1})", user.UserName, user.FullName);

            // The sign-in page's check: the browser answers a challenge with HMAC-MD5(challenge, MD5(password)).
            string challenge = Guid.NewGuid().ToString("N");
            Console.WriteLine("validate {0} with the right password: {1}", alice,
                users.ValidateUser(alice, CALLEDORHashAlgorithm.GetHMACMD5Hash(CALLEDORHashAlgorithm.GetMD5Hash("alice-pw"), challenge), challenge));
            Console.WriteLine("validate {0} with a wrong password: {1}", alice,
                users.ValidateUser(alice, CALLEDORHashAlgorithm.GetHMACMD5Hash(CALLEDORHashAlgorithm.GetMD5Hash("wrong"), challenge), challenge));

            roles.CreateRole(role, "Example operators", "", "", AccountCategoryType.Customized, AccountType.Group, new List<string> { "dash", "logs" });
            string connection = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            Console.WriteLine("role {0}, menus: {1}", role, string.Join(", ", roles.GetRoleInfoByID(role).GetAclMenuList(connection)));
            roles.AddUsersToRoles(new[] { alice }, new[] { role });
            foreach (string name in new[] { alice, bob })
                Console.WriteLine("roles of {0}: [{1}]", name, string.Join(", ", roles.GetRolesForUser(name)));
        }
    }
}
