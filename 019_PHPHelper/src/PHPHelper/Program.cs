/*
 * Finds the IANA (Olson) time zone name for this machine's Windows time zone and region, and
 * writes it as date.timezone in the Date section of php.ini. Main checks the arguments and asks
 * OlsonTimeZone to map the Windows standard name plus the two-letter region code. If that finds
 * nothing, it searches the registry's Windows time zone keys and tries again. IniFile writes the
 * result into php.ini in the PHP folder read from the registry.
 */
using System;
using Microsoft.Win32;
using System.Xml.XPath;

namespace PHPHelper
{
    class Program
    {
        private static void PrintHelp()
        {
            Console.WriteLine("Set PHP timezone in php.ini: -settz -s [Unicode CLDR Windows Zones]");                               
            Console.WriteLine("Ex: PHPHelper.exe -settz -s windowsZones.xml\n");
        }
        
        static void Main(string[] args)
        {
            try
            {
                // Validate Parameter
                if (args.Length != 3)
                {
                    PrintHelp();
                    return;
                }

                string strWindowsZonesXmlPath = string.Empty;
                for(int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "-settz":
                            break;
                        case "-s":
                            // The pre-increment skips the path so the loop doesn't read it as an
                            // option.
                            strWindowsZonesXmlPath = args[++i];
                            break;                           
                        default:
                            PrintHelp();
                            return;
                    }
                }

                // STEP 1: Get Current Timezone
                Console.WriteLine("Standard Time = {0}", TimeZone.CurrentTimeZone.StandardName);
                Console.WriteLine("Region Code = {0}", System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName);

                // STEP 2: Get Olson timezone
                OlsonTimeZone olsonTimeZone = string.IsNullOrEmpty(strWindowsZonesXmlPath) ? new OlsonTimeZone() : new OlsonTimeZone(strWindowsZonesXmlPath);
                string strOlson = olsonTimeZone.GetOlsonTimeZone(TimeZone.CurrentTimeZone.StandardName, System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName);
                if (string.IsNullOrEmpty(strOlson))
                {
                    // Fallback: the first zone key whose "Std" value equals the standard name
                    // supplies its key name as the lookup id.
                    using (RegistryKey tzKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones"))
                    {
                        foreach (string subKeyName in tzKey.GetSubKeyNames())
                        {
                            string strStd = (string)Registry.GetValue(string.Format(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones\{0}", subKeyName), "Std", "");
                            if (strStd == TimeZone.CurrentTimeZone.StandardName)
                            {
                                strOlson = olsonTimeZone.GetOlsonTimeZone(subKeyName, System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName);
                                break;
                            }
                        }
                    }
                }

                Console.WriteLine("Olson time zone = {0}", strOlson);

                // STEP 3: Get PHP install Path
                string strPHPInstallPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\PHP", "InstallDir", @"C:\Program Files\PHP\") ?? @"C:\Program Files\PHP\";
                Console.WriteLine("PHP Installed path = {0}", strPHPInstallPath);

                // STEP 4: Write PHP Timezone
                IniFile iniFile = new IniFile(strPHPInstallPath + "php.ini");
                if (!string.IsNullOrEmpty(strOlson)) // no zone found: php.ini keeps its setting
                    iniFile.WriteIniValue("Date", "date.timezone", strOlson);
            }
            catch (Exception e)
            {
                // Printing the exception shows its type, message and stack trace.
                Console.WriteLine("Exception occurs! {0}", e);
            }
        }
    }
}
