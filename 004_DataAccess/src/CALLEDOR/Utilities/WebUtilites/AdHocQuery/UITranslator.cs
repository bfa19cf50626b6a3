using System;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    using AlmeZo.CALLEDOR.Utilities.Configuration;
    using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
    using log4net;
    using Microsoft.Security.Application;
    /// <summary>
    /// Implementation for IResultTranslator interface.
    /// it use string table and ID mapping files to perform result translation.
    /// </summary>
    public class UITranslator:IResultTranslator
    {
        /// <summary>
        /// a static logger
        /// </summary>
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(UITranslator));
        /// <summary>
        /// UIMetaQuery object
        /// </summary>
        private UIMetaQuery m_uiMeta;

        /// <summary>
        /// IDMappingWrapper object
        /// </summary>
        private IDMappingWrapper m_idMapping;

        /// <summary>
        /// StringTableXmlWrapper object
        /// </summary>
        private StringTableXmlWrapper m_strTable;

        /// <summary>
        /// Left null by the constructor that takes ready-made objects.
        /// </summary>
        private string m_language;

        /// <summary>
        /// Encoding is on by default and applies only to view and field display names.
        /// </summary>
        private bool m_bEncodeXML = true;
        #region constructors

        /// <summary>
        /// Constructor, create object by passing UIMetadataXmlWrapper UIMeta, string table, ID mapping object
        /// </summary>
        public UITranslator(UIMetaQuery uiMeta, StringTableXmlWrapper strTable, IDMappingWrapper idMap)
        {
            m_uiMeta = uiMeta;
            m_strTable = strTable;
            m_idMapping = idMap;
        }

        /// <summary>
        /// Constructor, create object by passing UIMetadata path, string table path and ID mapping path.
        /// It will check if 'Language' is set or not in System configuration settings.
        /// </summary>
        public UITranslator(string uiMetaPath, string strTablePath, string idMappingPath)
        {
			// load the UIMeta query xml document by given path.
			m_uiMeta = UIMetaQuery.LoadXml(uiMetaPath);

            // The language must be known before the string table is loaded, because it selects
            // which table is read.
            m_language = getCodePageBySysCfg();

			// load the string table xml document by given path.
            m_strTable = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(strTablePath, m_language); ;
			// Either resource failing to load stops construction. An instance built from paths
			// therefore never holds a null string table or ID mapping.
			if (m_strTable == null)
			{ 
				throw new XmlWrapperException("Error: can't load StringTable, path=" + System.IO.Path.GetFullPath(strTablePath));
			}

			// load the id mapping xml document by given path.
			m_idMapping = (IDMappingWrapper)XmlResourceManager.GetIDMappingResource(idMappingPath);
			if (m_idMapping == null)
			{ 
				throw new XmlWrapperException("Error: can't load IDMapping, path=" + System.IO.Path.GetFullPath(idMappingPath));
			}
		}

        /// <summary>
        /// Constructor, create object by passing UIMetadata path, string table path and ID mapping path.
        /// and target code page.
        /// </summary>
        public UITranslator(string uiMetaPath, string strTablePath, string idMappingPath, string codePage)
        {
            // load the UIMeta query xml document by given path.
            m_uiMeta = UIMetaQuery.LoadXml(uiMetaPath);

            // load the string table xml document by given path.
            m_strTable = (StringTableXmlWrapper)XmlResourceManager.GetStringTableResource(strTablePath, codePage);
            m_language = codePage;
            if (m_strTable == null)
            {
                throw new XmlWrapperException("Error: can't load StringTable, path=" + System.IO.Path.GetFullPath(strTablePath));
            }

            // load the id mapping xml document by given path.
            m_idMapping = (IDMappingWrapper)XmlResourceManager.GetIDMappingResource(idMappingPath);
            if (m_idMapping == null)
            {
                throw new XmlWrapperException("Error: can't load IDMapping, path=" + System.IO.Path.GetFullPath(idMappingPath));
            }        
        }

        /// <summary>
        /// Returns the m_strTMS_Language parameter. Throws XmlWrapperException when the system
        /// configuration cannot be loaded, which aborts the path-based constructor before any
        /// string table is read.
        /// </summary>
        private string getCodePageBySysCfg()
        {
            // load system configuration
            SystemConfigurationXmlWrapper syscfg = new SystemConfigurationXmlWrapper();
            if (!((XmlWrapper)syscfg).LoadFromFile(""))
            { 
                throw new XmlWrapperException("Error: can't load SystemConfiguration.");
            }

            return syscfg.GetValueByParameterName("m_strTMS_Language");
        }
        #endregion

        /// <summary>
        /// Switches XML encoding of view and field display names. Category and value names are
        /// never encoded here.
        /// </summary>
        public void SetXmlEncode(bool bResult)
        {
            m_bEncodeXML = bResult;
        }

        #region IResultTranslator Members

        /// <summary>
        /// Get display name of view.
        /// It do XML encode and return the result.
        /// </summary>
        /// <param name="viewId">view id.</param>
        /// <returns>string of display name.</returns>
        public string GetViewDisplayNameById(string viewId)
        {
            string result = m_strTable.GetDisplayNameByID(viewId, "SLF_PRODUCT_TVCS", "AdHocSystemView");
			if (result == null || result == string.Empty)
			{
                result = viewId;
			}
            // Encoding comes after the fallback, so an id returned in place of a missing name is
            // encoded as well.
            if (m_bEncodeXML)
            {
                result = AntiXss.XmlEncode(result);
            }
            return result;
        }

        /// <summary>
        /// Get display name of field.
        /// It do XML encode on return result.
        /// </summary>
        /// <param name="fieldId">field id string</param>
        /// <returns>string of field name.</returns>
        public string GetFieldDisplayNameById(string fieldId)
        {
            string result = m_strTable.GetDisplayNameByID(fieldId, "SLF_PRODUCT_TVCS", "AdHocField");
			if (result == null || result == string.Empty)
			{
                result = fieldId;
			}
            if (m_bEncodeXML)
            {
                result = AntiXss.XmlEncode(result);
            }
            return result;
        }

        /// <summary>
        /// Get display name of category.
        /// </summary>
        /// <param name="cateId">id string</param>
        /// <returns>string of category name.</returns>
        public string GetCategoryDisplayNameById(string cateId)
        {
            // Unlike view and field names, category names are not XML encoded, whatever
            // SetXmlEncode was given.
            string result = m_strTable.GetDisplayNameByID(cateId, "SLF_PRODUCT_TVCS", "AdHocCategory");
            if (result == null || result == string.Empty)
            {
                result = cateId;
            }
            return result;
        }

        /// <summary>
        /// Get display name of value by its ID.
        /// This method will get id mapping category and string table category from UIMeta metadata, then call GetNamebyIDFromIDMappingTable and GetDisplayNameByID.
        /// Return this name.
        /// </summary>
        /// <param name="valueId">The value id.</param>
        /// <returns>The display name.</returns>
        public string GetValueDisplayNameById(string valueId)
        {
            // The lookup runs from value id to UI meta value, then the optional ID mapping, then
            // the string table. When a step finds nothing, the value id itself is returned.
            string result = null;
            string valueInMeta = m_uiMeta.GetValueByValueID(valueId);

            if (valueInMeta == "")  // since all values are in UI Meta, we return it if it is not found.
                return valueId;

			XmlResourceCategory cat;
            m_uiMeta.GetResourceCategoryByValueId(valueId, out cat);
			
            string strIDinIDMapping = null;
            if (cat.m_idMappingCategory != "" && cat.m_idMappingCategory != null)
            {
                // The UI meta value must be an integer whenever an ID mapping category is set,
                // otherwise Int32.Parse throws FormatException.
                strIDinIDMapping = m_idMapping.GetNamebyIDFromIDMappingTable(System.Int32.Parse(valueInMeta), "SLF_PRODUCT_TVCS", cat.m_idMappingCategory);
                if (strIDinIDMapping == null)
                {
                    return valueId;
                }
            }

            // With no ID mapping category, or an empty mapped name, the UI meta value itself
            // becomes the string table key.
            if (strIDinIDMapping == string.Empty || strIDinIDMapping == null)
                strIDinIDMapping = valueInMeta;

            // Without a string table category, result stays null and the value id is returned
            // below.
            if (cat.m_strTableCategory != "" && cat.m_strTableCategory != null)
            {
                result = m_strTable.GetDisplayNameByID(strIDinIDMapping, "SLF_PRODUCT_TVCS", cat.m_strTableCategory);
            }

            if (result == null || result == string.Empty)
            {
                return valueId;
            }

            return result;
        }

        /// <summary>
        /// Get the display name of selected value in resource with the field id.
        /// It will call GetValueSetIdByFieldId method of UIMetaQuery object to get value set id.
        /// Then calls GetResourceCategory to get id mapping category and string table category from value set id.
        /// Last calls GetNamebyIDFromIDMappingTable and GetDisplayNameByID of IDMappingWrapper and StringTableXmlWrapper object.
        /// </summary>
        /// <param name="fieldId">The field id, it should be a fieldid that GetTranslatableField return true.</param>
        /// <param name="value">The selected value string.</param>
        /// <returns>The string of display name.</returns>
        public string GetValueDisplayNameByValue(string fieldId, string value)
        {
			// Follows the same chain as GetValueDisplayNameById, but starts from the raw cell
			// value. When no string table category is set, the value comes back unchanged even if
			// an ID mapping category exists.
			string result = value;
			
			string strValueSetId = m_uiMeta.GetValueSetIdByFieldId(fieldId);
			
			// A field with no value set is not translatable, which matches IsTranslatableField.
			if (strValueSetId == string.Empty)
			{
				return value;
			}

			XmlResourceCategory cat;
            m_uiMeta.GetResourceCategory(strValueSetId, value, out cat);

			string strIDinIDMapping = null;
			if (cat.m_strTableCategory != "" && cat.m_strTableCategory != null)
			{
				if (cat.m_idMappingCategory != "" && cat.m_idMappingCategory != null)
				{
                    int iValue = 0;
                    // Non-numeric values cannot be ID-mapped and are returned unchanged: "12" is
                    // looked up as 12, while "abc" comes back as "abc".
                    if (Int32.TryParse(value, out iValue))
                    {
                        strIDinIDMapping = m_idMapping.GetNamebyIDFromIDMappingTable(System.Int32.Parse(value), "SLF_PRODUCT_TVCS", cat.m_idMappingCategory);
                    }
                    else
                    {
                        strIDinIDMapping = null;
                    }

					if (strIDinIDMapping == null)
                    {
                        return value;
                    }
				}

				// An empty mapped name falls back to the raw value as the string table key.
				if (strIDinIDMapping == string.Empty || strIDinIDMapping == null)
					strIDinIDMapping = value;

				result = m_strTable.GetDisplayNameByID(strIDinIDMapping, "SLF_PRODUCT_TVCS", cat.m_strTableCategory);
				
				if (result == null || result == string.Empty)
				{
					return value;
				}
			}
			
			return result;
        }

        /// <summary>
        /// Check if the field ID is translatable field
        /// </summary>
        /// <param name="fieldId">Field ID</param>
        /// <returns>True if it is an translatable field, False otherwise.</returns>
        public bool IsTranslatableField(string fieldId)
        {
            // Any non-empty value set id makes the field translatable, and QueryResult then turns
            // that column into strings.
            if (m_uiMeta.GetValueSetIdByFieldId(fieldId) != string.Empty)
                return true;
            else
                return false;
        }

        #endregion
    }
}
