/*
 * Queries a product profile XML through the wrapper that XmlResourceManager hands out, working on
 * a copy in a new temporary folder so the source file is left untouched. Products arrive as
 * Type/Category/Version strings, and Parse turns each into a profile key for lookups about one
 * product or both. The copy is then edited with a plain XmlDocument and saved, and the same
 * wrapper object is queried again after a pause, so the second result depends on the wrapper
 * picking up the file change. The run ends with the two ways a missing file is reported and leaves
 * the folder in place.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using Profile = AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility.ProductProfileXmlWrapper.ProductProfile;

namespace CALLEDOR.Examples
{
    /// <summary>
    /// What the console's product pages ask 032's ProductProfileXmlWrapper, shared by XmlResourceManager: on a copy of a
    /// product profile file (default: the console's App_Data/ProductProfile.xml), the product types, a product found,
    /// the execute commands of two products (union, intersection, by product), a product's settings, the command lists
    /// flushed to files; then a command added to the copy and the profile read again by the wrapper's own file watch;
    /// the mistake: a file that does not exist. Arguments: the profile file, two products as Type/Category/Version.
    /// </summary>
    static class ProductProfile
    {
        /// <summary>
        /// Needs at least three '/'-separated parts, or indexing throws IndexOutOfRangeException;
        /// extra parts are ignored. "OSCE/ANTI-VIRUS/10.6" gives "OSCE" and "ANTI-VIRUS", a fixed
        /// "en_US", and "10.6" for both version arguments.
        /// </summary>
        static Profile Parse(string text)
        {
            string[] parts = text.Split('/');
            return new Profile(parts[0], parts[1], "en_US", parts[2], parts[2]);
        }

        /// <summary>
        /// Works on a whole document or on one product element, since the XPath is relative;
        /// returns "" when no CommandItem is found.
        /// </summary>
        static string Commands(XmlNode node)
        {
            string text = "";
            foreach (XmlElement item in node.SelectNodes(".//CommandItem"))
                text += (text == "" ? "" : ", ") + item.GetAttribute("Command") + " (" + item.GetAttribute("Page") + ")";
            return text;
        }

        public static void Run(string[] args)
        {
            // args[0] is the example name that Main switched on, so the file is args[1] and the
            // products follow at 2 and 3.
            string source = args.Length > 1 ? args[1] : Path.Combine(CommonRegistry.GetCalledorInstallPath(), "WebUI", "WebApp", "App_Data", "ProductProfile.xml");
            // The "N" format yields 32 hex digits without dashes, giving each run its own folder.
            string folder = Path.Combine(Path.GetTempPath(), "productprofile-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "ProductProfile.xml");
            // File.Copy throws if the source is missing, so nothing below runs without a readable
            // profile file.
            File.Copy(source, file);
            string[] products = { args.Length > 2 ? args[2] : "OSCE/ANTI-VIRUS/10.6", args.Length > 3 ? args[3] : "DSM/ANTI-VIRUS/9.6" };

            ProductProfileXmlWrapper profiles = (ProductProfileXmlWrapper)XmlResourceManager.GetProductProfileResource(file);
            Console.WriteLine("product types: {0}", string.Join(", ", profiles.GetAllProductTypes()));
            // Passed by ref because Contain fills in the language it matched.
            string language = "";
            Profile found = profiles.Contain(Parse(products[0]), ref language);
            Console.WriteLine("{0}: {1}", products[0], found == null ? "not found" : "found, " + found.CommandHashtable.Count + " UI commands, language " + language);
            Profile[] both = { Parse(products[0]), Parse(products[1]) };
            // Both operations run on the same pair, so the two lines differ only in how the
            // products' command sets are combined.
            foreach (ProductProfileXmlWrapper.Operation operation in new[] { ProductProfileXmlWrapper.Operation.union, ProductProfileXmlWrapper.Operation.intersection })
                Console.WriteLine("execute commands, {0}: {1}", operation, Commands(profiles.GetCommandXmlDocumentByProducts(both,
                    ProductProfileXmlWrapper.CommandLevel.OP_ENTITY_ONLY, ProductProfileXmlWrapper.Category.execute, operation)));
            // The result holds one ProductVersionInfo per product under ProductInfo, and Commands
            // is applied to each of them separately.
            XmlDocument categorized = profiles.GetCategorizedCommandXmlDocument(both, ProductProfileXmlWrapper.CommandLevel.OP_ENTITY_ONLY, ProductProfileXmlWrapper.Category.execute);
            foreach (XmlElement product in categorized.SelectNodes("/ProductInfo/ProductVersionInfo"))
                Console.WriteLine("  by product {0} {1}: {2}", product.GetAttribute("Type"), product.GetAttribute("MenuVersion"), Commands(product));
            XmlDocument settings = profiles.GetConfigurationInfoXmlDocumentByProduct(Parse(products[0]));
            // Null means the wrapper has no settings for the product.
            Console.WriteLine("settings of {0}: {1}", products[0], settings == null ? "none" : settings.DocumentElement.OuterXml);
            profiles.FlushAllCommandsToFile(Path.Combine(folder, "commands.txt"));
            profiles.FlushAllProductCommandsToFile(Path.Combine(folder, "product-commands.txt"));
            // Newlines become spaces so the flushed file prints on one console line.
            Console.WriteLine("CALLEDOR's commands flushed: {0}", File.ReadAllText(Path.Combine(folder, "commands.txt")).Replace(Environment.NewLine, " "));
            Console.WriteLine("product commands flushed: {0} lines", File.ReadAllLines(Path.Combine(folder, "product-commands.txt")).Length);

            // Edited through a separate XmlDocument, so the wrapper learns of the change only from
            // the saved file.
            XmlDocument changed = new XmlDocument();
            changed.Load(file);
            XmlElement command = changed.CreateElement("CommandItem");
            command.SetAttribute("Command", "SC_CMD_ADDED_LATER");
            command.SetAttribute("Category", "execute");
            command.SetAttribute("Page", "later.cgi");
            command.SetAttribute("CommandLevel", "OP_ENTITY_ONLY");
            // The copy must hold a CommandInfo under a ProductVersionInfo whose parent's Type
            // equals the second product's, or SelectSingleNode returns null and AppendChild
            // throws.
            changed.SelectSingleNode("//ProductVersionInfo[../@Type='" + both[1].Type + "']/CommandInfo").AppendChild(command);
            changed.Save(file);
            Thread.Sleep(3000); // the watch waits a second, then the manager reads the file again
            // Only the second product is asked for, so the new SC_CMD_ADDED_LATER item shows up
            // only if the reload happened within the sleep.
            Console.WriteLine("after a command was added to {0}: {1}", products[1], Commands(profiles.GetCommandXmlDocumentByProducts(new[] { Parse(products[1]) },
                ProductProfileXmlWrapper.CommandLevel.OP_ENTITY_ONLY, ProductProfileXmlWrapper.Category.execute, ProductProfileXmlWrapper.Operation.union)));

            // The manager reports a missing file as null rather than throwing.
            Console.WriteLine("a file that does not exist: {0}", XmlResourceManager.GetProductProfileResource(Path.Combine(folder, "Missing.xml")) == null ? "no profile (logged)" : "loaded");
            // Loading directly throws FileNotFoundException instead; any other exception type is
            // not caught here.
            try { new ProductProfileXmlWrapper().LoadFromFile(Path.Combine(folder, "Missing.xml")); }
            catch (FileNotFoundException e) { Console.WriteLine("  LoadFromFile: {0}", e.GetType().Name); }
            Console.WriteLine("files in {0}", folder);
        }
    }
}
