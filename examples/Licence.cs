/*
 * Seeds two ACs and their product rows directly into the database, then takes the licence module
 * through listing, detail, note, status, deletion, decoding and deployment, and ends with the
 * server's own licence. The seeding must come first, because every later call reads those rows.
 * One ACInfo, detail, is filled once and then reused, so the key and fields it gets from the
 * detail call carry into the decode and both deploy calls.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.LicenseManagemetModule;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the console's licence page does through 012's LicenseManagementModule: the AC list (expired ones
    /// hidden or shown), an AC's products, its note and status, deleting ACs, decoding and deploying an AC (without
    /// and with a note) through the command processor, and the server's own licence state.
    /// </summary>
    static class Licence
    {
        /// <summary>
        /// The two AC keys used throughout. InUse gets a live row (status 0, type 1, expiring a
        /// year ahead, 100 seats, one registered product). Unused gets a row with status 2, type 0,
        /// a past expiry date, 5 seats and one unregistered product.
        /// </summary>
        public const string InUse = "AB1234567890123456789012345678C", Unused = "XY9876543210987654321098765432Z";

        public static void Run()
        {
            // The ACs and products that the command processor records when ACs are deployed.
            string connection = ConfigurationManager.ConnectionStrings["db_CMConnectionString"].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connection))
            {
                conn.Open();
                // Deleting both keys from both tables before inserting lets the example run again
                // without the earlier run's rows sitting beside the new ones.
                new SqlCommand("DELETE FROM tb_ACInfo WHERE AC IN ('" + InUse + "', '" + Unused + "'); DELETE FROM tb_EntityLicense WHERE AC IN ('" + InUse + "', '" + Unused + "');"
                    + "INSERT INTO tb_ACInfo (AC, Status, Type, ExpiredDate, SeatCount) VALUES ('" + InUse + "', 0, 1, DATEADD(year, 1, GETDATE()), 100), ('" + Unused + "', 2, 0, '2020-01-31', 5);"
                    + "INSERT INTO tb_EntityLicense (EntityID, EntityName, ProductType, ProductVersion, AC, State, ExpiredDate, IsRegistered) VALUES "
                    + "('" + Guid.NewGuid() + "', 'OSCE-01', 1, '11.0', '" + InUse + "', 0, DATEADD(year, 1, GETDATE()), 1), ('" + Guid.NewGuid() + "', 'OSCE-02', 1, '10.6', '" + Unused + "', 2, '2020-01-31', 0)", conn).ExecuteNonQuery();
            }

            LicenseManagementModule module = new LicenseManagementModule();
            // Status and type codes become text through this string table, which FormatACState and
            // FormatType take as their first argument.
            StringTableXmlWrapper strings = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(Path.Combine(
                MemberShipProviderUtility.GetInstallPath(), "WebUI", "WebApp", "App_Data", "StringTable.xml"), StringTableXmlWrapper.DEFAULT_CODE_PAGE);
            // The list is read twice, with expired ACs hidden and then shown, and Unused's past
            // expiry date is what sets the two listings apart.
            foreach (bool hideExpired in new[] { true, false })
            {
                List<ACInfo> list = new List<ACInfo>();
                // The module fills the list passed by reference, and a new list on each pass keeps
                // the two listings separate.
                module.GetACList(ref list, true, "", hideExpired);
                Console.WriteLine("ACs ({0}):", hideExpired ? "expired hidden" : "all");
                foreach (ACInfo ac in list)
                    Console.WriteLine("  {0}  {1}, {2}, {3} products, expires {4:yyyy-MM-dd}", LicenseManagementModule.FormatAC(ac.ACKey),
                        LicenseManagementModule.FormatACState(strings, ac.KeyStatus), LicenseManagementModule.FormatType(strings, ac.KeyType), ac.ProductCount, ac.ExpirationDate);
            }

            ACInfo detail = new ACInfo();
            detail.ACKey = InUse;
            module.GetACDetailInformation(ref detail, InUse);
            foreach (ACRelativeProductInfo product in detail.ProductInfo)
                Console.WriteLine("product of {0}: {1} {2} ({3})", InUse, product.EntityName, product.ProductVersion, product.LicenseState);
            Console.WriteLine("note updated: {0}", module.UpdateACNote(InUse, "Main office"));
            Console.WriteLine("status of {0}: {1}, of {2}: {3}, of an unknown AC: {4}", InUse, module.GetACStatus(InUse), Unused,
                module.GetACStatus(Unused), module.GetACStatus("QQ0000000000000000000000000000Q"));

            // Unused is removed before InUse, and IsACExist then reports whether each key is still
            // present.
            module.DeleteSelectedAC(Unused);
            module.DeleteSelectedAC(InUse);
            Console.WriteLine("after deleting both: {0} exists {1}, {2} exists {3}", Unused, module.IsACExist(Unused), InUse, module.IsACExist(InUse));

            // After the deletions, detail still carries InUse as its key, and the decode result is
            // printed exactly as the module returns it.
            Console.WriteLine("decode {0} by the command processor: {1}", InUse, module.GetACProductCodeRelativeInfomation(ref detail));
            detail.Description = "";
            Console.WriteLine("deploy {0} to OSCE-01: {1}", InUse, module.DeployACtoProductList(ref detail, "root", "OSCE-01"));
            detail.Description = "Main office";
            Console.WriteLine("deploy {0} to OSCE-01 with the note \"{1}\": {2}", InUse, detail.Description, module.DeployACtoProductList(ref detail, "root", "OSCE-01"));

            TMCMACInfo server = new TMCMACInfo();
            // The server licence call sits in a try so that a failure prints its type and message
            // instead of ending the run.
            try
            {
                module.GetCalledorACInfo(ref server);
                Console.WriteLine("this server: {0}, expired {1}", server.ACType, server.IsExpired);
            }
            catch (Exception e)
            {
                Console.WriteLine("this server's licence check: {0}: {1}", e.GetType().Name, e.Message);
            }
        }
    }
}
