using System;
using log4net;

using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
	/// <summary>
	/// Checks products against the agentless tables of the ID mapping file.
	/// </summary>
	public class AgentlessUtility
	{
		private static readonly log4net.ILog m_logger = log4net.LogManager.GetLogger(typeof(AgentlessUtility));
		private static string m_strAgentlessProductTableName = "AgentlessProductID";
        private static string m_strAgentlessEndpointProductTableName = "AgentlessEndpointProductID";
        private static string m_strIDMappingPath = string.Empty;

        /// <summary>
		/// Get whole agent product id mapping file path
		/// </summary>
		private static string GetIDMappingPath()
		{			
			// The resolved path is cached after the first call. An empty field means the
			// configuration file has not been read yet.
			if (string.IsNullOrEmpty(m_strIDMappingPath))
			{   // read value from system configuration file
                SystemConfigurationXmlWrapper systemConfiguration = new SystemConfigurationXmlWrapper();
                systemConfiguration.LoadFromFile("");
                string strTMIDMapPath = systemConfiguration.GetValueByParameterName("m_strTMS_InstallPath");
                
                // The trailing separator lets callers append a bare file name, e.g.
                // "<install>\WebUI\WebApp\App_Data\" + "IDMapping.xml".
                m_strIDMappingPath = System.IO.Path.Combine(strTMIDMapPath, "WebUI", "WebApp", "App_Data") + System.IO.Path.DirectorySeparatorChar;
					
			}
            return m_strIDMappingPath;

		}
		/// <summary>
		/// Check if the specific Product_ID is an agentless product
		/// </summary>
		/// <param name="iProductID"></param>
		/// <returns>this is an agentless product?</returns>
		public static bool IsAgentlessProduct(int iProductID)
		{			
			bool bProductExist = false;	
			
			// The cast requires the resource returned for this file to be an IDMappingWrapper; any
			// other type throws InvalidCastException.
			IDMappingWrapper wrapper = (IDMappingWrapper) XmlResourceManager.GetIDMappingResource(GetIDMappingPath() + "IDMapping.xml");
            string strProductInTable = wrapper.GetNamebyIDFromIDMappingTable(iProductID, "SLF_PRODUCT_TVCS",m_strAgentlessProductTableName);
			// A product counts as agentless only when the lookup returns a non-empty value. Null
			// and "" both mean it is not in the table.
			if (!(strProductInTable == null || strProductInTable.Equals(string.Empty)))
			{
				bProductExist = true;
			}		
					
			return bProductExist;
		}

		/// <summary>
		/// Check if the specific Product is an agentless product
		/// </summary>
		/// <param name="strProductName"></param>
		/// <returns></returns>
		public static bool IsAgentlessProduct(string strProductName)
		{
			
			bool bProductExist = false;	
			
			IDMappingWrapper wrapper = (IDMappingWrapper) XmlResourceManager.GetIDMappingResource(GetIDMappingPath() + "IDMapping.xml");
            // This looks up in the opposite direction, from name to string ID, but in the same
            // agentless table as the integer overload.
            string strProductInTable = wrapper.GetStringIDbyNameFromIDMappingTable(strProductName, "SLF_PRODUCT_TVCS",m_strAgentlessProductTableName);			
			if (!(strProductInTable == null || strProductInTable.Equals(string.Empty)))
			{
				bProductExist = true;
			}		

			return bProductExist;
		}

        /// <summary>
        /// Check if the specific Product_ID affect an agentless endpoint product
        /// </summary>
        /// <param name="iProductID"></param>
        /// <returns>this is an agentless endpoint product?</returns>
        public static bool IsAgentlessEndpointProduct(int iProductID)
        {
            bool bProductExist = false;

            IDMappingWrapper wrapper = (IDMappingWrapper)XmlResourceManager.GetIDMappingResource(GetIDMappingPath() + "IDMapping.xml");
            // The endpoint table is checked separately from the product table, so a product can be
            // in either one, both or neither.
            string strProductInTable = wrapper.GetNamebyIDFromIDMappingTable(iProductID, "SLF_PRODUCT_TVCS", m_strAgentlessEndpointProductTableName);
            if (!(strProductInTable == null || strProductInTable.Equals(string.Empty)))
            {
                bProductExist = true;
            }

            return bProductExist;
        }

        /// <summary>
        /// Check if the specific Product affect an agentless endpoint product
        /// </summary>
        /// <param name="strProductName"></param>
        /// <returns></returns>
        public static bool IsAgentlessEndpointProduct(string strProductName)
        {

            bool bProductExist = false;

            IDMappingWrapper wrapper = (IDMappingWrapper)XmlResourceManager.GetIDMappingResource(GetIDMappingPath() + "IDMapping.xml");
            string strProductInTable = wrapper.GetStringIDbyNameFromIDMappingTable(strProductName, "SLF_PRODUCT_TVCS", m_strAgentlessEndpointProductTableName);
            if (!(strProductInTable == null || strProductInTable.Equals(string.Empty)))
            {
                bProductExist = true;
            }

            return bProductExist;
        }
	}
}
