/*
 * Maps a Windows time zone standard name and a two-letter region code to an Olson zone name, using
 * a CLDR windowsZones XML file whose path is fixed at construction; each lookup reopens and parses
 * the whole file.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace PHPHelper
{
    class OlsonTimeZone
    {
        string m_strWindowsZonesXml;
        public OlsonTimeZone()
        {
            m_strWindowsZonesXml = "windowsZones.xml";
        }
        public OlsonTimeZone(string strWindowsZonesXml)
        {
            m_strWindowsZonesXml = strWindowsZonesXml;
        }
        
        public string GetOlsonTimeZone(string strStandardTime, string strRegion)
        {
            string strOlsonTimeZone = string.Empty;

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ProhibitDtd = false;
            settings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(m_strWindowsZonesXml, settings))
            {
                XPathDocument xPathDoc = new XPathDocument(reader);
                XPathNavigator navigator = xPathDoc.CreateNavigator();
                // Selects every mapZone whose other attribute equals the given Windows name.
                XPathNodeIterator mapTimezonesNodes = navigator.Select(string.Format("/supplementalData/windowsZones/mapTimezones/mapZone[@other=\"{0}\"]", strStandardTime));
                while(mapTimezonesNodes.MoveNext())
                {
                    string strOlsonTerritory = mapTimezonesNodes.Current.GetAttribute("territory", "");
                    // Territory 001 sets a fallback that later rows may overwrite, while a region
                    // match ends the loop: with rows 001 and US and region US the US type wins,
                    // with region XX the 001 type stays.
                    if(strOlsonTerritory == "001")
                    {
                        strOlsonTimeZone = mapTimezonesNodes.Current.GetAttribute("type", "");
                    }
                    else if (strOlsonTerritory == strRegion)
                    {
                        strOlsonTimeZone = mapTimezonesNodes.Current.GetAttribute("type", "");
                        break;
                    }
                }
            }

            // A type can list several zones separated by spaces; only the first is kept, and empty
            // is returned when nothing matched.
            if (strOlsonTimeZone.Contains(' '))
            {
                strOlsonTimeZone = strOlsonTimeZone.Split(' ')[0];
            }

            return strOlsonTimeZone;
        }
        
    }
}
