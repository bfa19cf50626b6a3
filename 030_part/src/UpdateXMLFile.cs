/*
 * Loads an XML file, finds the elements named by an XPath-like path, sets attributes on them from
 * key=value arguments, and saves the file back in place. Main loads the file through XMLModifier
 * and passes its XmlDocument to XmlSectionByXPath, so the edits land in the same in-memory
 * document that XMLModifier later writes. Any exception is timestamped and written both to the
 * console and to a log file at the system drive root, which is opened for appending.
 */
using System;
using System.IO;
using System.Xml;
using XMLModify.NET;

namespace XMLModify.NET
{
    class Program
    {
        enum Parameter { argsFilePath, argsXPath }

        private static void printHelp()
        {
            Console.WriteLine("Update setting in XML file: [XML FileName] [XPath] [Key-Value pair] [Key-Value pair] ...");
            Console.WriteLine(@"Ex: XMLModify.NET.exe ""C:\Program Files (x86)\AlmeZo\Control Manager\WebUI\WebApp\widget\ProductInfo.xml"" ProductInfo/Product Id=CALLEDOR version=5.5");
        }

        static void Main(string[] args)
        {
            // The file, the path and at least one key=value pair are required; with fewer, usage
            // is printed and the program exits before the log is opened.
            if (args.Length < 3)
            {
                printHelp();
                return;
            }

            string logPath = Environment.GetEnvironmentVariable("SystemDrive") + Path.DirectorySeparatorChar + "XMLModify.NET.exe.log";
            string format = "yyyy-MM-dd HH:mm:ss";
            string message = null;
            TextWriter logWriter = null;

            string filePath = args[(int)Parameter.argsFilePath];
            string xPath = args[(int)Parameter.argsXPath];

            try
            {
                // The log is opened inside the try, so a failure here is caught too; logWriter
                // then stays null and the message goes only to the console.
                logWriter = new StreamWriter(logPath, true);

                XMLModifier xmlModifier = new XMLModifier(filePath);
                XmlDocument xmlDoc = xmlModifier.GetXmlDocument();

                // Store key-value pair
                string[] aryStrKey = new string[args.Length - 2];
                string[] aryStrValue = new string[args.Length - 2];

                XmlSectionByXPath xmlSection = new XmlSectionByXPath(xPath, ref xmlDoc);

                // Arguments from index 2 onward are pairs; j indexes the arrays, so "f.xml A/B x=1
                // y=2" gives keys {x, y} and values {1, 2}, with the enum values 0 and 1 picking
                // the two sides of each split.
                for (int i = (int)Parameter.argsXPath + 1, j = 0; i < args.Length; ++i, ++j)
                {
                    string[] strKeyValue = args[i].Split('=');
                    aryStrKey.SetValue(strKeyValue[(int)Parameter.argsFilePath], j);
                    aryStrValue.SetValue(strKeyValue[(int)Parameter.argsXPath], j);
                }

                // All pairs are applied to the document before the single write to disk.
                xmlSection.SetValue(aryStrKey, aryStrValue);
                xmlModifier.WriteToFile();
            }
            catch (Exception e)
            {
                message = "[" + DateTime.Now.ToString(format) + "] ";
                message += e.GetType().ToString() + ":" + e.ToString();

                if(logWriter != null)
                {
                    logWriter.WriteLine(message);
                }

                Console.WriteLine(message);
            }

            // Write to steam.
            if(logWriter != null)
            {
                // This runs after both success and failure, so the log is flushed and closed
                // either way.
                logWriter.Flush();
                logWriter.Close();
            }
        }
    }
}
