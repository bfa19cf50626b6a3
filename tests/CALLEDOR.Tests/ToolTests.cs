/*
 * Drives two command-line XML editing tools in-process through ToolRunner.RunMain, each test
 * working on its own temporary copy of an XML file and reloading it with XmlDocument to check the
 * result. ConfigUpdateTool takes flag pairs: -f for the file, -x for an XPath, and then -v for a
 * value to set or -a for a fragment to append. XMLModify takes positional arguments: the file, an
 * element path, then name=value attribute pairs. The captured console output is checked for the
 * tools' error and usage messages.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace CALLEDOR.Tests
{
    public class ConfigUpdateToolTests
    {
        /// <summary>
        /// A one-entry appSettings config, written to each temporary file; the not-found test also
        /// compares the file against this exact text, so any reformatting by the tool would fail
        /// that test.
        /// </summary>
        const string Config = "<configuration><appSettings><add key=\"ServerList\" value=\"a\" /></appSettings></configuration>";

        [Fact]
        public void SetsNodeTextAndAppendsElement()
        {
            string file = ToolRunner.TempFile("app.config", Config);
            // -v against an XPath that ends in an attribute replaces that attribute's value in
            // place.
            ToolRunner.RunMain(typeof(ConfigUpdateTool.InputParams).Assembly,
                "-f", file, "-x", "/configuration/appSettings/add[@key='ServerList']/@value", "-v", "127.0.0.1:8080");
            // -a against an element XPath parses the fragment and appends it as a child; this
            // second run loads the file the first run saved, so both edits must be present
            // afterwards.
            ToolRunner.RunMain(typeof(ConfigUpdateTool.InputParams).Assembly,
                "-f", file, "-x", "/configuration/appSettings", "-a", "<add key=\"X\" value=\"1\" />");

            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            Assert.Equal("127.0.0.1:8080", doc.SelectSingleNode("/configuration/appSettings/add[@key='ServerList']/@value").Value);
            Assert.Equal("1", doc.SelectSingleNode("/configuration/appSettings/add[@key='X']/@value").Value);
        }

        [Fact]
        public void ReportsXPathNotFoundAndLeavesFile()
        {
            string file = ToolRunner.TempFile("app.config", Config);
            // An XPath matching nothing prints the message; the file is then compared character
            // for character with the original, so the tool must not save even an unchanged
            // document.
            string output = ToolRunner.RunMain(typeof(ConfigUpdateTool.InputParams).Assembly, "-f", file, "-x", "/nope", "-v", "1");
            Assert.Contains("XPath(/nope) cannot be found.", output);
            Assert.Equal(Config, File.ReadAllText(file));
        }

        [Fact]
        public void ValueWithoutKeyIsInvalidParameter()
        {
            // An argument with no flag before it is reported as a format error, and the offending
            // value is echoed back.
            string output = ToolRunner.RunMain(typeof(ConfigUpdateTool.InputParams).Assembly, "lonely");
            Assert.Contains("Invalid parameter: Incorrect format. Parameter value: lonely", output);
        }
    }

    public class XMLModifyTests
    {
        [Fact]
        public void SetsAttributesOfElementAtPath()
        {
            string file = ToolRunner.TempFile("ProductInfo.xml", "<ProductInfo><Product Id=\"OSCE\" version=\"1\" /></ProductInfo>");
            // The path is given without a leading slash, and each remaining argument is split into
            // an attribute name and value; both attributes of the existing element are
            // overwritten.
            ToolRunner.RunMain(typeof(XMLModify.NET.XmlSection).Assembly, file, "ProductInfo/Product", "Id=CALLEDOR", "version=5.5");

            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlElement product = (XmlElement)doc.SelectSingleNode("/ProductInfo/Product");
            Assert.Equal("CALLEDOR", product.GetAttribute("Id"));
            Assert.Equal("5.5", product.GetAttribute("version"));
        }

        [Fact]
        public void CreatesMissingElementUnderParent()
        {
            string file = ToolRunner.TempFile("ProductInfo.xml", "<ProductInfo />");
            // The root exists but has no Product child, so the tool must create the element under
            // its parent before setting the attribute.
            ToolRunner.RunMain(typeof(XMLModify.NET.XmlSection).Assembly, file, "ProductInfo/Product", "Id=CALLEDOR");

            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            Assert.Equal("CALLEDOR", ((XmlElement)doc.SelectSingleNode("/ProductInfo/Product")).GetAttribute("Id"));

            // Under a default namespace the new element is in it, so the next run sets it again rather than adding one.
            string inNamespace = ToolRunner.TempFile("Settings.xml", "<ProductInfo xmlns=\"urn:calledor\" />");
            ToolRunner.RunMain(typeof(XMLModify.NET.XmlSection).Assembly, inNamespace, "ProductInfo/Product", "Id=CALLEDOR");
            ToolRunner.RunMain(typeof(XMLModify.NET.XmlSection).Assembly, inNamespace, "ProductInfo/Product", "Id=CALLEDOR2");
            doc.Load(inNamespace);
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("c", "urn:calledor");
            // A single child after two runs shows that the second run found the element the first
            // run created, instead of adding a sibling.
            Assert.Equal(1, doc.DocumentElement.ChildNodes.Count);
            Assert.Equal("CALLEDOR2", ((XmlElement)doc.SelectSingleNode("/c:ProductInfo/c:Product", ns)).GetAttribute("Id"));
        }

        [Fact]
        public void TooFewArgumentsPrintUsage()
        {
            // Only a file and no path or pairs: the tool prints its usage text, which must begin
            // with this heading.
            string output = ToolRunner.RunMain(typeof(XMLModify.NET.XmlSection).Assembly, "file.xml");
            Assert.StartsWith("Update setting in XML file:", output);
        }
    }
}
