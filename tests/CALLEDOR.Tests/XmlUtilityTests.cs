/*
 * Checks the XML-backed lookups the console reads: agentless product tests, the system
 * configuration file, string tables and ID mappings from the install's App_Data, user info parsed
 * from a string, and log maintenance and product profile files written to temp files.
 * XmlResourceManager keeps one wrapper per file (and per language for string tables), so repeated
 * requests return the same instance. A shared product profile is read again once its file changes.
 * The Profiles text feeds both profile tests.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using Xunit;

namespace CALLEDOR.Tests
{
    public class XmlUtilityTests
    {
        /// <summary>
        /// Resolved per test instance from the install folder, so Install.Folder must be set before
        /// any test here runs.
        /// </summary>
        readonly string appData = Path.Combine(Install.Folder, "WebUI", "WebApp", "App_Data");

        [Fact]
        public void AgentlessProductsByIdAndName()
        {
            // Agentless products can be tested by numeric ID or by name, and the endpoint variant
            // gives its own answers.
            Assert.True(AgentlessUtility.IsAgentlessProduct(2));
            Assert.False(AgentlessUtility.IsAgentlessProduct(1));
            Assert.True(AgentlessUtility.IsAgentlessProduct("DSM"));
            Assert.False(AgentlessUtility.IsAgentlessProduct("OSCE"));
            Assert.True(AgentlessUtility.IsAgentlessEndpointProduct(2));
            Assert.False(AgentlessUtility.IsAgentlessEndpointProduct("CALLEDOR"));
        }

        [Fact]
        public void SystemConfigurationDefaultFileAndAbsentKey()
        {
            // The true flag loads the default configuration file; without it (the last line)
            // nothing is loaded and any lookup throws XmlWrapperException.
            SystemConfigurationXmlWrapper config = new SystemConfigurationXmlWrapper(true);
            // The install path comes back with a trailing directory separator.
            Assert.Equal(Install.Folder + Path.DirectorySeparatorChar, config.GetValueByParameterName("m_strTMS_InstallPath"));
            Assert.Equal("en_US", config.GetValueByParameterName("m_strTMS_Language"));
            // An absent key gives null rather than an exception.
            Assert.Null(config.GetValueByParameterName("m_nowhere"));
            Assert.Throws<XmlWrapperException>(() => new SystemConfigurationXmlWrapper().GetValueByParameterName("m_strTMS_Language"));
        }

        [Fact]
        public void StringTableAndIdMappingLookups()
        {
            string strings = Path.Combine(appData, "StringTable.xml");
            StringTableXmlWrapper de = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(strings, "de_DE");
            // A second request for the same file and language returns the very same wrapper.
            Assert.Same(de, XmlResourceManager.GetStringTableResource(strings, "de_DE"));
            Assert.Equal("CALLEDOR-Server", de.GetDisplayNameByID("CALLEDOR", "SLF_PRODUCT_TVCS", "ProductID"));
            Assert.Equal("OfficeScan", de.GetDisplayNameByID("OSCE", "SLF_PRODUCT_TVCS", "ProductID"));
            // An explicit language argument overrides the table's own language, giving the en_US
            // text.
            Assert.Equal("CALLEDOR", de.GetDisplayNameByID("CALLEDOR", "SLF_PRODUCT_TVCS", "ProductID", "en_US"));
            // An ID with no entry echoes the ID back instead of null.
            Assert.Equal("Nowhere", de.GetDisplayNameByID("Nowhere", "SLF_PRODUCT_TVCS", "ProductID"));
            // A missing file gives null instead of throwing.
            Assert.Null(XmlResourceManager.GetStringTableResource(Path.Combine(appData, "Missing.xml"), "en_US"));

            IDMappingWrapper ids = (IDMappingWrapper)XmlResourceManager.GetIDMappingResource(Path.Combine(appData, "IDMapping.xml"));
            Assert.Equal("Online", ids.GetNamebyIDFromIDMappingTable(100, "SLF_PRODUCT_TVCS", "WFEntityStatus"));
            // Lookups in each direction signal a miss in their own way: null for an unknown ID and
            // -1 for an unknown name.
            Assert.Null(ids.GetNamebyIDFromIDMappingTable(7, "SLF_PRODUCT_TVCS", "WFEntityStatus"));
            Assert.Equal(3, ids.GetIDbyNameFromIDMappingTable("SPS", "SLF_PRODUCT_TVCS", "ProductType"));
            Assert.Equal(-1, ids.GetIDbyNameFromIDMappingTable("Nowhere", "SLF_PRODUCT_TVCS", "ProductType"));
            Assert.Equal("en_US", ids.GetStringIDbyNameFromIDMappingTable("en", "SLF_PRODUCT_TVCS", "DefaultProductLanguage"));
        }

        [Fact]
        public void UserInfoFromCommandProcessorXml()
        {
            UserInfoXmlWrapper users = new UserInfoXmlWrapper();
            users.LoadXml("<UserInfo><User Id=\"ann\" Mail=\"ann@corp\"/><User Id=\"bob\" Mail=\"\"/></UserInfo>");
            Dictionary<string, UserInfoItem> all = users.GetAllUserInfo();
            // Users are keyed by Id, and an empty Mail attribute stays an empty string rather than
            // null.
            Assert.Equal("ann@corp", all["ann"].Mail);
            Assert.Equal("", all["bob"].Mail);
        }

        [Fact]
        public void LogMaintenanceItems()
        {
            string file = ToolRunner.TempFile("LogMaintainence.xml", @"<LogMaintainence>
  <LogItem type=""1"" name=""Virus logs"" tablename=""tb_AVVirusLog"" visible=""true""/>
  <LogItem type=""2"" name=""Hidden logs"" tablename=""tb_Hidden"" visible=""false""/>
</LogMaintainence>");
            LogMaintainenceCfgWrapper wrapper = new LogMaintainenceCfgWrapper(file);
            // IsValidTable matches a table name against the items' tablename attributes.
            Assert.True(wrapper.IsValidTable("tb_AVVirusLog"));
            Assert.False(wrapper.IsValidTable("tb_Other"));
            LogItem item;
            wrapper.GetLogItemByType(1, out item);
            Assert.Equal("Virus logs", item.m_name);
            Assert.Equal("tb_AVVirusLog", item.m_tables);
            // Type 2 exists but is marked invisible, so the lookup yields null.
            wrapper.GetLogItemByType(2, out item);
            Assert.Null(item);
        }

        /// <summary>
        /// Both products list the status summary command; OSCE also has an execute command and a
        /// nonui command without a page, plus one setting.
        /// </summary>
        const string Profiles = @"<ProductInfos>
  <ProductInfo Type=""SLF_PRODUCT_TVCS"" Category=""ANTI-VIRUS"">
    <ProductVersionInfo Language=""en_US"" MenuVersion=""5.5"" TargetVersion=""5.5"">
      <CommandInfo><CommandItem Command=""SC_CMD_QUERY_STATUS_SUMMARY_REQUEST"" Category=""view"" UIModule=""ASP.NET"" Page=""status.aspx"" CommandLevel=""OP_ENTITY_ONLY""/></CommandInfo>
    </ProductVersionInfo>
  </ProductInfo>
  <ProductInfo Type=""OSCE"" Category=""ANTI-VIRUS"">
    <ProductVersionInfo Language=""en_US"" MenuVersion=""10.6"" TargetVersion=""10.6"">
      <CommandInfo>
        <CommandItem Command=""SC_CMD_QUERY_STATUS_SUMMARY_REQUEST"" Category=""view"" UIModule=""CCGI"" Page=""osce.cgi"" CommandLevel=""OP_ENTITY_ONLY""/>
        <CommandItem Command=""OSCE_SCAN_NOW"" Category=""execute"" UIModule=""CCGI"" Page=""scan.cgi"" CommandLevel=""OP_ENTITY_ONLY""/>
        <CommandItem Command=""OSCE_HEARTBEAT"" Category=""nonui"" UIModule=""CCGI"" CommandLevel=""OP_ENTITY_ONLY""/>
      </CommandInfo>
      <ConfigurationInfo><SettingItem DataID=""1"" StrID=""ID_SCAN"" CmdID=""OSCE_SCAN_NOW"" Version=""10.6""/></ConfigurationInfo>
    </ProductVersionInfo>
  </ProductInfo>
</ProductInfos>";

        [Fact]
        public void ProductProfileCommandsAndConfiguration()
        {
            Assert.NotNull(Install.Folder);
            ProductProfileXmlWrapper wrapper = new ProductProfileXmlWrapper();
            Assert.True(wrapper.LoadFromFile(ToolRunner.TempFile("ProductProfile.xml", Profiles)));
            ProductProfileXmlWrapper.ProductProfile osce = new ProductProfileXmlWrapper.ProductProfile("OSCE", "ANTI-VIRUS", "en_US", "10.6", "10.6");
            // The commands carry the profile's language, not the spelling of the first caller that reached it.
            Assert.Equal("en_US", ((XmlElement)wrapper.GetCommandXmlDocumentByProducts(new[] { new ProductProfileXmlWrapper.ProductProfile("OSCE", "ANTI-VIRUS", "EN_us", "10.6", "10.6") },
                ProductProfileXmlWrapper.CommandLevel.OP_ENTITY_ONLY, ProductProfileXmlWrapper.Category.execute, ProductProfileXmlWrapper.Operation.union).SelectSingleNode("//CommandItem")).GetAttribute("Language"));

            XmlDocument view = wrapper.GetCommandXmlDocumentByProducts(new[] { osce }, ProductProfileXmlWrapper.CommandLevel.OP_ENTITY_ONLY,
                ProductProfileXmlWrapper.Category.view, ProductProfileXmlWrapper.Operation.union);
            XmlNodeList items = view.SelectNodes("/CommandInfo/CommandItem");
            // The status command exists for both products, and the union keeps only one copy of
            // it.
            Assert.Equal(1, items.Count);
            Assert.Equal("status.aspx", ((XmlElement)items[0]).GetAttribute("Page")); // CALLEDOR's own command wins

            XmlDocument execute = wrapper.GetCommandXmlDocumentByProducts(new[] { osce }, ProductProfileXmlWrapper.CommandLevel.OP_ENTITY_ONLY,
                ProductProfileXmlWrapper.Category.execute, ProductProfileXmlWrapper.Operation.union);
            Assert.Equal("OSCE_SCAN_NOW", ((XmlElement)execute.SelectSingleNode("/CommandInfo/CommandItem")).GetAttribute("Command"));
            // The heartbeat is category nonui, so asking for execute commands leaves it out.
            Assert.Null(execute.SelectSingleNode("//CommandItem[@Command='OSCE_HEARTBEAT']"));

            XmlDocument settings = wrapper.GetConfigurationInfoXmlDocumentByProduct(osce);
            Assert.Equal("ID_SCAN", ((XmlElement)settings.SelectSingleNode("/ConfigurationInfo/SettingItem")).GetAttribute("StrID"));
            // Product types come back in the order of the file.
            Assert.Equal(new[] { "SLF_PRODUCT_TVCS", "OSCE" }, wrapper.GetAllProductTypes());
        }

        [Fact]
        public void SharedProductProfileIsReadAgainWhenItsFileChanges()
        {
            Assert.NotNull(Install.Folder);
            string file = ToolRunner.TempFile("ProductProfile.xml", Profiles);
            ProductProfileXmlWrapper shared = (ProductProfileXmlWrapper)XmlResourceManager.GetProductProfileResource(file);
            Assert.Same(shared, XmlResourceManager.GetProductProfileResource(file));
            // Only the quoted "OSCE" in the Type attribute matches; CmdID="OSCE_SCAN_NOW" is left
            // unchanged.
            File.WriteAllText(file, Profiles.Replace("\"OSCE\"", "\"OSCE2\""));
            // Polls up to 100 times at 100 ms, about ten seconds, for the cached wrapper to pick
            // up the new file.
            for (int i = 0; i < 100 && string.Join(",", shared.GetAllProductTypes()) != "SLF_PRODUCT_TVCS,OSCE2"; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(new[] { "SLF_PRODUCT_TVCS", "OSCE2" }, shared.GetAllProductTypes());
        }
    }
}
