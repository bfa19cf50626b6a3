/*
 * Loads a table of status-to-color mappings, grouped by category, from an XML file under the
 * install path and answers lookups on it. The constructor calls Init, which treats each child of
 * the document root as a category named after the node and each child of that node as one mapping.
 * A mapping's first attribute value is parsed as an integer status and its second attribute value
 * is the color. Categories are kept in file order, so an index from IndexForCategoryName is the
 * index GetColorMapForStatus expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using log4net;
using System.Security;
using AlmeZo.CALLEDOR.Utilities;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    #region ColorMap Class
    /// <summary>
    /// Summary description for ColorMap.
    /// </summary>
    internal class ColorMap
    {
        private int _status;
        private string _color;

        public ColorMap()
        {
            // default Constructor
            _color = "";
            _status = 0;
        }

        public int Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }
        }

        public string Color
        {
            get
            {
                return _color;
            }
            set
            {
                _color = value;
            }
        }

        public ColorMap(int aStatus, string aColor)
        {
            // Constructor
            _color = aColor;
            _status = aStatus;
        }
    };

    /// <summary>
    /// Summary description for ChartColorTabEntry.
    /// </summary>
    internal class ChartColorTabEntry
    {
        string _CategoryName;
        /// <summary>
        /// Mappings are kept in the order they were added, and duplicate statuses are allowed;
        /// lookups see only the first.
        /// </summary>
        List<ColorMap> _ColorMap = new List<ColorMap>();

        public ChartColorTabEntry()
        {
            _CategoryName = "";
        }

        public string CategoryName
        {
            get
            {
                return _CategoryName;
            }
            set
            {
                _CategoryName = value;
            }
        }

        public void AddColorMap(int aStatus, string aColor)
        {
            ColorMap newColorMap = new ColorMap(aStatus, aColor);
            _ColorMap.Add(newColorMap);
        }

        /// <summary>
        /// Scans the mappings in order and returns the color of the first one whose status matches,
        /// or an empty string when none matches; a mapping whose color is empty gives the same
        /// result.
        /// </summary>
        public string GetColorMapForStatus(int aStatus)
        {
            string str = "";

            for (int idx = 0; idx < _ColorMap.Count; idx++)
            {
                if (_ColorMap[idx].Status == aStatus)
                {
                    str = _ColorMap[idx].Color;
                    break;
                }
            }
            return str;
        }
    };
    #endregion

    #region ChartColorTab Class definition
    /// <summary>
    /// Summary description for ChartColorTab.
    /// </summary>
    public class ChartColorTab
    {
        /// <summary>
        /// Holds one entry per category in the order Init added them, so list positions are the
        /// category indexes used by the public methods.
        /// </summary>
        private List<ChartColorTabEntry> m_ChartColorTab = new List<ChartColorTabEntry>();
        /// <summary>
        /// Static, so every instance writes to one shared logger.
        /// </summary>
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(ChartColorTab));

        /// <summary>
        /// Constructor initializes ChartColorTab class
        /// </summary>
        public ChartColorTab()
        {
            // Each new instance reads the file again; because Init is public, a second call
            // appends another copy of every category, and name lookups then find the earlier copy
            // first.
            Init();
        }

        /// <summary>
        /// Add Category
        /// </summary>
        /// <param name="aCategoryName">Category Name</param>
        private void AddCategory(string aCategoryName)
        {
            ChartColorTabEntry tableEntry = new ChartColorTabEntry();
            tableEntry.CategoryName = aCategoryName;
            m_ChartColorTab.Add(tableEntry);
        }

        /// <summary>
        /// Gets the number of categories
        /// </summary>
        /// <returns></returns>
        private int GetNumberOfCategories()
        {
            return m_ChartColorTab.Count;
        }

        /// <summary>
        /// Gets the index for category name
        /// </summary>
        /// <param name="aCategoryName"></param>
        /// <returns>Category Index</returns>
        public int IndexForCategoryName(string aCategoryName)
        {
            // Uses C# string equality, which is ordinal and case-sensitive; -1 means no category
            // has that name.
            int nIndex = -1;
            for (int idx = 0; idx < m_ChartColorTab.Count; idx++)
            {
                if (aCategoryName == m_ChartColorTab[idx].CategoryName)
                {
                    nIndex = idx;
                    break;
                }
            }
            return nIndex;
        }

        /// <summary>
        /// Adds the color mapping for a category
        /// </summary>
        /// <param name="CategoryIndex"></param>
        /// <param name="aStatus"></param>
        /// <param name="aColor"></param>
        private void AddMapToCategory(int CategoryIndex, int aStatus, string aColor)
        {
            m_ChartColorTab[CategoryIndex].AddColorMap(aStatus, aColor);
        }

        /// <summary>
        /// Gets the color mapping for status on category
        /// </summary>
        /// <param name="CategoryIndex"></param>
        /// <param name="aStatus"></param>
        /// <returns></returns>
        public string GetColorMapForStatus(int CategoryIndex, int aStatus)
        {
            // Does no range check: passing -1 from an unmatched IndexForCategoryName throws
            // ArgumentOutOfRangeException.
            return m_ChartColorTab[CategoryIndex].GetColorMapForStatus(aStatus);
        }

        /// <summary>
        /// Initializing function
        /// </summary>
        public void Init()
        {
            // The paths are built by plain concatenation, so the install path must already end
            // with a separator.
            string strInstallPath = ReportUtility.GetInstallPath();

            string strAppDataFilePath = strInstallPath + "WebUI/WebApp/App_Data/";
            string strChartColorTabFile = strAppDataFilePath + "ChartColors.xml";

            try
            {
                FileStream fileStream = null;
                // FileShare.ReadWrite lets other processes keep the file open for reading or
                // writing while it is loaded here.
                fileStream = new FileStream(strChartColorTabFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                XmlDocument doc = new XmlDocument();
                // With a null resolver, external resources referenced by the file, such as a DTD,
                // are not fetched.
                doc.XmlResolver = null;

                doc.Load(fileStream);

                // ChildNodes includes comment and text nodes as well as elements, and each one
                // becomes a category named after its node name, for example "#comment".
                for (int idx = 0; idx < doc.DocumentElement.ChildNodes.Count; idx++)
                {
                    Console.WriteLine(string.Format("Category ({0}) {1}", idx, doc.DocumentElement.ChildNodes[idx].Name));
                    AddCategory(doc.DocumentElement.ChildNodes[idx].Name);
                    // The category just added is last in the list, so the count minus one is its
                    // index.
                    int numberOfCategory = GetNumberOfCategories();

                    for (int idxAttr = 0; idxAttr < doc.DocumentElement.ChildNodes[idx].ChildNodes.Count; idxAttr++)
                    {
                        int nIndex = 0;

                        // Attributes are taken by position, not by name: for <Map status="2"
                        // color="Red"/> the status is 2 and the color is "Red". A child node
                        // without two attributes throws here, which ends the load, but the
                        // categories and mappings added before it remain.
                        string key = doc.DocumentElement.ChildNodes[idx].ChildNodes[idxAttr].Attributes[nIndex].Name;
                        string sKey = doc.DocumentElement.ChildNodes[idx].ChildNodes[idxAttr].Attributes[nIndex].Value;
                        nIndex = 1;
                        key = doc.DocumentElement.ChildNodes[idx].ChildNodes[idxAttr].Attributes[nIndex].Name;
                        string sValue = doc.DocumentElement.ChildNodes[idx].ChildNodes[idxAttr].Attributes[nIndex].Value;
                        // Convert.ToInt32 throws FormatException on a non-numeric status, and that
                        // also ends the load.
                        AddMapToCategory(numberOfCategory - 1, Convert.ToInt32(sKey), sValue);
                    }
                }
                fileStream.Close();
            }
            catch (Exception exc)
            {
                // The full exception is logged and not rethrown, so the constructor still succeeds
                // with an empty or partly filled table.
                m_logger.Error(string.Format("ChartColors.xml Exception occurs {0}. ", exc));
            }
        }

        /// <summary>
        /// Checks whether we handle the specified category or not
        /// </summary>
        /// <param name="aCategoryName"></param>
        /// <returns>true if found, false if not</returns>
        public bool bIsHandledCategory(string aCategoryName)
        {
            // Gives the same answer as checking IndexForCategoryName(aCategoryName) >= 0.
            bool bFound = false;

            for (int idx = 0; idx < m_ChartColorTab.Count; idx++)
            {
                if (aCategoryName == m_ChartColorTab[idx].CategoryName)
                {
                    bFound = true;
                    break;
                }
            }
            return bFound;
        }
    }
    #endregion
}
