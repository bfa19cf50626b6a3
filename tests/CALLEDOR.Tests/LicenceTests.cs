/*
 * Exercises the licence management module on the shared database. The constructor resets every row
 * whose AC starts with LT, inserts two ACs with one product each, and makes sure the install
 * folder exists before creating the module. Tests cover the AC list with and without expired keys,
 * details, notes, status and deletion. They also call decode and deploy through a command
 * processor whose port is written into the process info table, make the server's licence check
 * fail on a made-up profile, and format keys, states and types with the copy's string table. The
 * collection attribute stops these tests from running in parallel with other tests of the same
 * named collection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ALMEZO.PR.SERVER;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.LicenseManagemetModule;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using CommandProcessorStandIn;
using Xunit;

namespace CALLEDOR.Tests
{
    /// <summary>012's licence module as the console's licence page calls it, on the shared database.</summary>
    [Collection("CommandProcessor")]
    public class LicenceTests
    {
        /// <summary>
        /// Both keys start with LT, which is what the constructor deletes and List keeps. Valid
        /// gets an expiry in 2099, and Old gets one already past.
        /// </summary>
        const string Valid = "LT1234567890123456789012345678A", Old = "LT9876543210987654321098765432B";
        /// <summary>
        /// xUnit creates a new instance for each test, so the constructor's reset runs before every
        /// test.
        /// </summary>
        readonly LicenseManagementModule module;

        public LicenceTests()
        {
            using (SqlConnection conn = new SqlConnection(Database.Shared.ConnectionString))
            {
                conn.Open();
                // The deletes come first, so every test starts from the same two ACs whatever
                // earlier runs left. Each product row gets a new GUID as its EntityID.
                new SqlCommand("DELETE FROM tb_ACInfo WHERE AC LIKE 'LT%'; DELETE FROM tb_EntityLicense WHERE AC LIKE 'LT%';"
                    + "INSERT INTO tb_ACInfo (AC, Status, Type, ExpiredDate, SeatCount) VALUES ('" + Valid + "', 0, 1, '2099-01-01', 50), ('" + Old + "', 2, 0, '2020-01-31', 5);"
                    + "INSERT INTO tb_EntityLicense (EntityID, EntityName, ProductType, ProductVersion, AC, State, ExpiredDate, IsRegistered) VALUES "
                    + "('" + Guid.NewGuid() + "', 'OSCE-01', 1, '11.0', '" + Valid + "', 1, '2099-01-01', 1), ('" + Guid.NewGuid() + "', 'OSCE-02', 1, '10.6', '" + Old + "', 2, '2020-01-31', 0)", conn).ExecuteNonQuery();
            }
            // Reading Install.Folder seeds the install folder and its registry before the module
            // is created.
            Assert.NotNull(Install.Folder);
            module = new LicenseManagementModule();
        }

        List<ACInfo> List(bool hideExpired)
        {
            List<ACInfo> list = new List<ACInfo>();
            // The module fills the list passed by ref. Only LT keys are kept, so ACs of other
            // tests do not change the counts.
            module.GetACList(ref list, false, "", hideExpired);
            return list.Where(ac => ac.ACKey.StartsWith("LT")).ToList();
        }

        [Fact]
        public void AcListDetailsNoteAndDeletion()
        {
            // With expired keys hidden, only Valid is left, and Single throws if there is not
            // exactly one.
            ACInfo valid = List(true).Single();
            Assert.Equal(Valid, valid.ACKey);
            Assert.Equal(PRState.Activated, valid.KeyStatus);
            Assert.Equal(enACKeyType.Full, valid.KeyType);
            Assert.Equal(1, valid.ProductCount);
            // "LT98…" sorts above "LT12…" because '9' is greater than '1', so a descending list
            // gives Old first.
            Assert.Equal(new[] { Old, Valid }, List(false).Select(ac => ac.ACKey)); // descending

            // Fills the ProductInfo of the AC passed by ref with the products that use the given
            // key.
            module.GetACDetailInformation(ref valid, Valid);
            ACRelativeProductInfo product = valid.ProductInfo.Single();
            Assert.Equal("OSCE-01", product.EntityName);
            Assert.Equal(PRState.ActivatedInGrace, product.LicenseState);

            Assert.True(module.UpdateACNote(Valid, "Main office"));
            Assert.Equal("Main office", List(true).Single().Description);
            // An AC with no row gives false rather than an exception.
            Assert.False(module.UpdateACNote("LT-none", "x"));
            Assert.Equal(PRState.Expired, module.GetACStatus(Old));
            // A key with no row reports NotActivated.
            Assert.Equal(PRState.NotActivated, module.GetACStatus("LT-none"));

            Assert.True(module.IsACInUsed(Valid));
            module.DeleteSelectedAC(Valid);
            module.DeleteSelectedAC(Old); // its only product left: unused
            // Valid is in use, and it is still there after DeleteSelectedAC, while Old is gone.
            Assert.True(module.IsACExist(Valid));
            Assert.False(module.IsACExist(Old));
        }

        [Fact]
        public void DecodeAndDeployAreRefusedThroughTheCommandProcessor()
        {
            int port = Database.FreePort();
            WebConnectionStrings connection = new WebConnectionStrings("db_CMConnectionString");
            ProcessInfoTable table = ProcessInfoTable.GetProcessInfoTable(connection);
            // Writes the port into the ID_CMD_PROCESSOR row, saves it, and reloads the table so
            // the module's calls reach that port. Single throws unless exactly one such row
            // exists.
            Action<int> listenPort = p =>
            {
                table.ProcessesInfoTable.Select("PI_Name = 'ID_CMD_PROCESSOR'").Single()["PI_ListenPort"] = p;
                table.Update();
                table.Reload(connection);
            };
            try
            {
                listenPort(port);
                ACInfo ac = new ACInfo();
                ac.ACKey = Valid;
                // The calls below get their answers from this command processor, which listens on
                // the port only until it is disposed.
                using (new CommandProcessor(port))
                {
                    Assert.Equal(LicenseManagemebtRrrorCode.LICENSE_MGMT_NOT_EXIST_IN_FAKE_CHECK_LIST, module.GetACProductCodeRelativeInfomation(ref ac));
                    Assert.Equal(PRState.NotActivated, ac.KeyStatus);
                    Assert.Equal(LicenseManagemebtRrrorCode.LICENSE_MGMT_NOT_EXIST_IN_FAKE_CHECK_LIST, module.DeployACtoProductList(ref ac, "root", "OSCE-01"));
                    ac.ACKey = "not-an-ac";
                    ac.Description = "with a note";
                    // A key that does not have the AC format gives PR_INVALID_FORMAT instead.
                    Assert.Equal(LicenseManagemebtRrrorCode.PR_INVALID_FORMAT, module.DeployACtoProductList(ref ac, "root", "OSCE-01"));
                }
                // With the processor disposed, nothing listens on the port, and both calls return
                // the system-error code.
                Assert.Equal(LicenseManagemebtRrrorCode.LICENSE_MGMT_RECONGTITION_RESULT_SYS_ERROR, module.GetACProductCodeRelativeInfomation(ref ac));
                Assert.Equal(LicenseManagemebtRrrorCode.LICENSE_MGMT_RECONGTITION_RESULT_SYS_ERROR, module.DeployACtoProductList(ref ac, "root", "OSCE-01"));
            }
            finally
            {
                // Runs even when an assertion fails, so the row never keeps the test's free port.
                listenPort(21001);
            }
        }

        [Fact]
        public void TheServersOwnLicenceCheckRefusesItsProfile()
        {
            // The record names calledor.lic as its profile, which is written next with bytes that
            // are not a licence.
            File.WriteAllText(Path.Combine(Install.Folder, "PRRecord.xml"),
                "<PRRecord><MSG><P Name=\"PC\" Value=\"TM\"/><P Name=\"AN\" Value=\"VE\"/><P Name=\"ProfileName\" Value=\"calledor.lic\"/></MSG></PRRecord>");
            // The bytes are simply 0 to 79, in order.
            File.WriteAllBytes(Path.Combine(Install.Folder, "calledor.lic"), Enumerable.Range(0, 80).Select(i => (byte)i).ToArray());
            try
            {
                TMCMACInfo server = new TMCMACInfo();
                // The failure surfaces as a PRException whose message names PR_getLicenseInfo.
                Assert.Contains("PR_getLicenseInfo", Assert.Throws<TmPRWrapper.PRException>(() => module.GetCalledorACInfo(ref server)).Message);
                Assert.NotEqual(0, TmPRWrapper.PR_removeAcDash(LicenseManagementModule.FormatAC(Valid), new System.Text.StringBuilder(32)));
            }
            finally
            {
                // Only the record is removed in this step; the profile file stays in the install
                // folder.
                File.Delete(Path.Combine(Install.Folder, "PRRecord.xml"));
            }
        }

        [Fact]
        public void AcStateAndTypeForDisplay()
        {
            // The string table is read from the copy's App_Data in en_US.
            StringTableXmlWrapper strings = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(
                Path.Combine(Install.WebApp, "App_Data", "StringTable.xml"), "en_US");
            // The 31-character key is split as LT, then 4, then five groups of 5. For example, LT
            // + 1234 + 56789 + 01234 + 56789 + 01234 + 5678A.
            Assert.Equal("LT-1234-56789-01234-56789-01234-5678A", LicenseManagementModule.FormatAC(Valid));
            Assert.Equal("Activated", LicenseManagementModule.FormatACState(strings, PRState.Activated));
            Assert.Equal("In grace period", LicenseManagementModule.FormatACState(strings, PRState.ActivatedInGrace));
            Assert.Equal("Maintenance expired", LicenseManagementModule.FormatACState(strings, PRState.MaintenanceExpired));
            // Expired shows the same text as a key that was never activated.
            Assert.Equal("Not activated", LicenseManagementModule.FormatACState(strings, PRState.Expired));
            Assert.Equal("Full", LicenseManagementModule.FormatType(strings, enACKeyType.Full));
            Assert.Equal("Trial", LicenseManagementModule.FormatType(strings, enACKeyType.Trial));
        }
    }
}
