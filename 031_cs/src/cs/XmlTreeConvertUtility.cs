/*
 * Turns a flat DataTable of tree rows (Guid, ParentGuid, Type, DisplayName and IconName, plus
 * optional index, product and status columns) into an obout Tree control, together with a resource
 * accessor that supplies the localized tooltip and status labels. The constructor checks the
 * schema and serializes the table into an XmlDocument. ConvertToOboutTree then runs three steps in
 * a fixed order. EnumerateEdge creates one element per kept row and stores it in a hashtable keyed
 * by the upper-case Guid. ConnectNodes attaches each element under its parent's element, and
 * ContructOboutTree renders the root and walks its descendants through ComposeHtml. The static
 * lookup wrappers start as null and must be filled through SetXmlWrapper before converting rows
 * that carry ProductType or ProductLanguage; RemovePrefix and AddPrefix convert between control
 * ids and guids.
 */
using System;
using System.Data;
using System.Xml;
using System.Text;
using System.IO;
using System.Diagnostics; 
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Web;
using System.Collections;
using System.Collections.Specialized;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using obout_ASPTreeView_2_NET;
using AlmeZo.Entity;
using AlmeZo.CALLEDOR;
using log4net;
using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace XmlTreeConvertUtility
{
    //this class was added by the Resource Generation tool (RESGEN.EXE)
    //to support accessing resources in strongly typed code.  To add or
    //remove member variables, regenerate using RESGEN.EXE with the resource
    //file listed below as the first parameter.

	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
	internal class XmlTreeConvertUtility {
		/// <summary>
		/// Created on the first read of ResourceManager and reused by every later lookup.
		/// </summary>
		private static global::System.Resources.ResourceManager resourceMan;
		/// <summary>
		/// Left null unless Culture is set; a null culture makes ResourceManager.GetString use the
		/// current UI culture of the calling thread.
		/// </summary>
		private static global::System.Globalization.CultureInfo resourceCulture;
		internal XmlTreeConvertUtility() {}

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager {
			get {
				if (object.ReferenceEquals(resourceMan, null))
				{
					// The base name must match the name of the embedded resources in this
					// assembly, or every string property below fails to find its resource.
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("XmlTreeConvertUtility.XmlTreeConvertUtility", typeof(XmlTreeConvertUtility).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture {
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		/// <summary>
		/// Each of these properties runs a fresh lookup on every read; ResourceManager.GetString
		/// returns null when the key is absent. They supply the tooltip labels and status texts
		/// that EnumerateEdge and GetStatusImageFileName place into node attributes.
		/// </summary>
		internal static string DEAD_ID {
			get { return ResourceManager.GetString("DEAD_ID", resourceCulture); }
		}

		internal static string DISABLE_ID {
			get { return ResourceManager.GetString("DISABLE_ID", resourceCulture); }
		}

		internal static string HOSTNAME_STRING_ID {
			get { return ResourceManager.GetString("HOSTNAME_STRING_ID", resourceCulture); }
		}

		internal static string IP_ADDRESS_STRING_ID {
			get { return ResourceManager.GetString("IP_ADDRESS_STRING_ID", resourceCulture); }
		}

		internal static string OFFLINE_ID {
			get { return ResourceManager.GetString("OFFLINE_ID", resourceCulture); }
		}

		internal static string ONLINE_ID {
			get { return ResourceManager.GetString("ONLINE_ID", resourceCulture); }
		}

		internal static string PRODUCT_STRING_ID {
			get { return ResourceManager.GetString("PRODUCT_STRING_ID", resourceCulture); }
		}

		internal static string ROAMING_ID {
			get { return ResourceManager.GetString("ROAMING_ID", resourceCulture); }
		}
	}
}

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    /// <summary>   
    /// Exception raised when the flat tree table cannot be converted.
    /// </summary>
    public class FlatTreeXmlTohierarchicalTreeXmlException : Exception
	{
        /// <summary>
        /// a constructor of this exception class 
        /// </summary>
        /// <param name="ErrorMsg"></param>
		public FlatTreeXmlTohierarchicalTreeXmlException
			(
			 string ErrorMsg
			)
			: base(ErrorMsg)
		{
			return;
		}

	}

    /// <summary>
    /// This class takes Flat DataTable as input,
    /// then ouput XML string complied to obout_ASPTree.
    /// </summary>
	public class FlatTreeXmlTohierarchicalTreeXml
	{
        /// <summary>
        /// Read by ComposeHtml to pick the client click handler (ob_t2c when true, ob_t2c_1 when
        /// false) and forwarded in subtree links as CheckUpwards.
        /// </summary>
        private bool recursivecheckupwards = true;
        /// <summary>
        /// Whether checking a node also updates its ancestors.
        /// </summary>
        public bool RecursiveCheckUpwards
        {
            set { recursivecheckupwards = value; }
            get { return recursivecheckupwards; }
        }
        /// <summary>
        /// Checked in EnumerateEdge only for rows whose ProductType is 15 or an agentless endpoint
        /// product; when true, EMT_DOMAIN rows of those products get no subtree link, and
        /// ExcludeOsceclient is then ignored.
        /// </summary>
        private bool excludeoscedomain = true;
        /// <summary>   
        /// Excludes the domain nodes of agent products from subtree links.
        /// </summary>
        public bool ExcludeOsceDomain
        {
            get { return this.excludeoscedomain; }
            set { this.excludeoscedomain = value; }
        }
        /// <summary>
        /// Checked only for EMT_DOMAIN rows that fall outside the product test above; when true,
        /// such rows get no subtree link.
        /// </summary>
        private bool excludedomain = false;	  // for exclude domain's group
        /// <summary>
        /// Excludes domain nodes from subtree links.
        /// </summary>
        public bool ExcludeDomain
        {
            get { return this.excludedomain; }
            set { this.excludedomain = value; }
        }
        /// <summary>
        /// Like ExcludeDomain, this is checked only for EMT_DOMAIN rows outside the product test,
        /// and either flag alone removes the link.
        /// </summary>
        private bool excludeclient = false;
        /// <summary>   
        /// Excludes client nodes from subtree links.
        /// </summary>
        public bool ExcludeClient
        {
            get { return this.excludeclient; }
            set { this.excludeclient = value; }
        }

		// Field    : m_idmappingwrapper
		// Description  : This object is used to find the name of certain ID.
		protected static XmlUtility.IDMappingWrapper   m_idmappingwrapper;

		// Field    : m_stringtablewrapper
		// Description  : This object is used to find the display name of certain ID.
		protected static XmlUtility.StringTableXmlWrapper  m_stringtablewrapper;

		/// <summary>
		/// Static like the two wrappers above, so one SetXmlWrapper call serves every instance, and
		/// the last call replaces the wrappers for all of them.
		/// </summary>
		protected static XmlUtility.ProductProfileXmlWrapper  m_productProfileWrapper;

		/// <summary>
		/// Each tree element is named this prefix plus the row Guid. The name becomes the node id
		/// in the tree and the value of its input control. The prefix also keeps a guid that begins
		/// with a digit usable as an XML element name.
		/// </summary>
		public const string TREENODE_TAG_PREFIX = "Node";
		public const string CHECKBOX_TAG_PREFIX = "chk_";
		public const string SEARCH_TAG_PREFIX   = "Search";
        public const string OSCE_SEARCH_TAG_PREFIX = "OSCESearch";
        /// <summary>
        /// Length of a guid in its hyphenated text form (8-4-4-4-12 plus four hyphens);
        /// RemovePrefix cuts exactly this many characters after a search prefix.
        /// </summary>
        public const int GUID_LENGTH = 36;

        public const string CASCADING_SEARCH_TAG_PREFIX = "CASSearch";
        public const string LOCAL_SEARCH_TAG_PREFIX = "LOCSearch";
        
        /// <summary>
        /// One shared log4net logger for the class; its configuration is loaded in the static
        /// constructor.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(FlatTreeXmlTohierarchicalTreeXml));
        /// <summary>
        /// Holds the serialized table. It is also the owner document of the elements that
        /// EnumerateEdge creates, so those elements can be linked to each other in ConnectNodes.
        /// </summary>
        private XmlDocument srcdoc;
        /// <summary>
        /// Maps an upper-case Guid to its element. It is filled by EnumerateEdge, read by
        /// ConnectNodes and ContructOboutTree, and emptied at the start of each conversion.
        /// </summary>
        private Hashtable hashtable;
	    /// <summary>
	    /// Overwritten on every ConvertToOboutTree call; ComposeHtml reads this field rather than a
	    /// parameter.
	    /// </summary>
	    private CheckType checktype = CheckType.CT_checkbox;
        /// <summary>
        /// The kind of input control rendered for each node.
        /// </summary>
        public enum CheckType
        {
            CT_checkbox = 0, /** as normal, the control is "checkbox"            */
            CT_radio    = 1, /** the "radio" control                     */
        }

        /// <summary>
        /// Refers to the caller's collection. EnumerateEdge calls Contains on it for every row, so
        /// ConvertToOboutTree must receive a non-null list.
        /// </summary>
        private StringCollection m_discardguidlist;

		/// <summary>
		/// These options are flag of tree node under connection to MCP view child or other view child
		/// </summary>
		public enum PostbackNodeType
		{
			/// <summary>
			/// Each value pairs with one tag prefix in AddPrefix and RemovePrefix.
			/// </summary>
			OSCESearch  = 1,	/**	uses for Followed by MCP view child			*/
			Search      = 2,	/**	uses for Followed by other view child  		*/
			Node        = 3,     /**	uses for The type of node is entity		    */
            CasSearch   = 4,    /** uses for the type of node is CAS */
            LocSearch   = 5,    /** uses for the type of node is Local */		
		}

        /// <summary>
        /// Runs once per application domain, before first use of the type; it also loads the
        /// log4net configuration from the application's config file.
        /// </summary>
        static FlatTreeXmlTohierarchicalTreeXml() {
            m_idmappingwrapper = null;
            m_stringtablewrapper = null;
            m_productProfileWrapper = null;
            log4net.Config.XmlConfigurator.Configure();
        }

        /// <summary>
        /// Sets the wrappers used to look up names and display names.
        /// </summary>
        /// <param name="IDMappingWrapper"></param>
        /// <param name="StringtableWrapper"></param>
        /// <param name="productProfileWrapper"></param>
        public static void SetXmlWrapper( XmlUtility.IDMappingWrapper IDMappingWrapper
                                        , XmlUtility.StringTableXmlWrapper StringtableWrapper
                                        , XmlUtility.ProductProfileXmlWrapper productProfileWrapper )
        {
            // These values replace the wrappers for all instances;
            // ConvertProductTypeToProductDisplayName and EnumerateEdge dereference them without
            // null checks.
            m_idmappingwrapper = IDMappingWrapper;
            m_stringtablewrapper = StringtableWrapper;
            m_productProfileWrapper = productProfileWrapper;
        }

        /// <summary>
        /// Converts a product type to the product's display name.
        /// </summary>
        /// <param name="ProductType"></param>
        /// <returns></returns>
        protected string ConvertProductTypeToProductDisplayName(int ProductType)
        {
            // This is a two-step lookup: the numeric ProductType is first mapped to a product id
            // name, and that id is then mapped to its display name in the string table. Both
            // wrappers must be set.
            string ProductID = m_idmappingwrapper.GetNamebyIDFromIDMappingTable(ProductType, "SLF_PRODUCT_TVCS", "ProductType");
            return m_stringtablewrapper.GetDisplayNameByID(ProductID, "SLF_PRODUCT_TVCS", "ProductID");
        }

        /// <summary>
        /// Builds the obout tree from the flat table.
        /// </summary>
        /// <param name="tree"></param>
        /// <param name="RootGuid"></param>
        /// <param name="EnableCheck"></param>
        /// <param name="PreCheckGuidList"></param>
        /// <param name="PreCheckLeftIndexList"></param>
        /// <param name="PreCheckRightIndexList"></param>
        /// <param name="SubtreeUrl"></param>
        /// <param name="Expanded"></param>
        /// <param name="DisableGuidList"></param>
        /// <param name="EnablePartial"></param>
        /// <param name="EnableSelect"></param>
        /// <param name="EnableConfigureReplicationFilterSubtree"></param>
        /// <param name="ExcludeOsceclient"></param>
        /// <param name="CheckDisabled"></param>
        /// <param name="checktype"></param>
        /// <param name="discardguidlist"></param>
        public void ConvertToOboutTree( ref  Tree tree
                                      , string RootGuid
                                      , bool EnableCheck
                                      , string[] PreCheckGuidList             /** pre-checked guid                */
                                      , long[] PreCheckLeftIndexList          /** pre-checked left index          */
                                      , long[] PreCheckRightIndexList         /** pre-checked right index         */
                                      , string SubtreeUrl
                                      , bool Expanded
                                      , ref  StringCollection DisableGuidList
                                      , bool EnablePartial                    /** flag of partially checked guid  */
                                      , bool EnableSelect                     /** flag of use a href instead check box    */
                                      , bool EnableConfigureReplicationFilterSubtree
                                      , bool ExcludeOsceclient
                                      , bool CheckDisabled
                                      , CheckType checktype
                                      , ref StringCollection discardguidlist )
		{
			log.InfoFormat("RootGuid = {0}, EnableCheck = {1}, SubtreeUrl = {2}, Expanded = {3}, EnablePartial = {4}", 
						   RootGuid, EnableCheck, SubtreeUrl, Expanded, EnablePartial);
			log.InfoFormat("EnableSelect = {0}, EnableConfigureReplicationFilterSubtree = {1}, ExcludeOsceclient = {2}, CheckDisabled = {3}, checktype = {4}", 
						   EnableSelect, EnableConfigureReplicationFilterSubtree, ExcludeOsceclient, CheckDisabled, checktype);
            // Reusing and clearing the table lets one instance convert more than once; without the
            // clear, Hashtable.Add in EnumerateEdge would throw on the guids left from the
            // previous run.
            if ( hashtable != null )
            {
                hashtable.Clear();
            }
            else
            {
                hashtable = new Hashtable();
            }
            
            // Stored before the steps run because ComposeHtml, several calls down, reads the
            // field.
            this.checktype = checktype;
            m_discardguidlist = discardguidlist;

            // The order is required: ConnectNodes only links elements that EnumerateEdge put into
            // the hashtable, and ContructOboutTree walks the links that ConnectNodes made.
            EnumerateEdge( SubtreeUrl
                         , Expanded
                         , EnableCheck
						 , EnablePartial
                         , EnableSelect
                         , EnableConfigureReplicationFilterSubtree
                         , ExcludeOsceclient
                         , CheckDisabled
                         , checktype );

            ConnectNodes();

            ContructOboutTree( ref tree
                             , RootGuid
                             , EnableCheck
                             , PreCheckGuidList
                             , PreCheckLeftIndexList
                             , PreCheckRightIndexList
                             , ref DisableGuidList
                             , EnableSelect
                             , CheckDisabled);
        }

	/// <summary>
    /// Loads the flat table into a DOM document.
    /// </summary>
    /// <param name="table"></param>
    public FlatTreeXmlTohierarchicalTreeXml(System.Data.DataTable table)
	{
		// Check the schema of the flat table
		if (!table.Columns.Contains("Guid") ||
			!table.Columns.Contains("Type") ||
			!table.Columns.Contains("DisplayName") ||
			!table.Columns.Contains("ParentGuid") ||
			!table.Columns.Contains("IconName")
		   )
		{
			// All five columns are required; the others (LeftIndex, Status, ProductType and so on)
			// are optional and fall back to defaults in EnumerateEdge.
			log.Error("Schema error");
			throw new FlatTreeXmlTohierarchicalTreeXmlException("Schema error");
		}

		// An empty table is rejected here, so the conversion methods always have at least one row
		// element to read.
		if (table.Rows.Count <= 0)
		{
			log.Error("Empty table");
			throw new FlatTreeXmlTohierarchicalTreeXmlException("Empty table");
		}

		//convert DataTable to DOM XML
		MemoryStream stream = new MemoryStream();
		// WriteXml writes one element per row, named after the table's TableName, under a single
		// root element. EnumerateEdge selects "tb_TreeNode", so the table must carry that name.
		// Columns holding DBNull are left out of a row's element.
		table.WriteXml(stream);
		TextReader reader = new StreamReader(stream);

        // Rewinds after the write; otherwise ReadToEnd would start at the end of the stream and
        // return nothing.
        stream.Position = 0;
        this.srcdoc = new XmlDocument();
        this.srcdoc.LoadXml(reader.ReadToEnd());

		log.DebugFormat("Tree XmlDocument InnerXml = {0}", srcdoc.InnerXml);
	}

	// Method   : PrintStringArray
	// Description  : This method logs each entry of a string array

	// Parameter	: Prefix
	// Parameter	: Array
	private void PrintStringArray(string Prefix, string[] Array)
	{
		// Logs one line at info level per entry, each prefixed with the given label.
		foreach (string Key in Array)
		{
			log.InfoFormat("{0} = {1}", Prefix, Key);
		}
	}

	/// <summary>
	/// This method is to generate node of view tree from root node
	/// and assign parent and sibling nodes, and add them into a hashtable.
    /// </summary>
    /// <param name="SubtreeUrl"></param>
    /// <param name="Expanded"></param>
    /// <param name="EnableChek"></param>
    /// <param name="EnablePartial"></param>
    /// <param name="EnableSelect"></param>
    /// <param name="EnableConfigureReplicationFilterSubtree"></param>
    /// <param name="ExcludeOsceclient"></param>
    /// <param name="CheckDisabled"></param>
    /// <param name="checktype"></param>
    private void EnumerateEdge( string SubtreeUrl
                              , bool Expanded 
                              , bool EnableChek
							  , bool EnablePartial
                              , bool EnableSelect
                              , bool EnableConfigureReplicationFilterSubtree
                              , bool ExcludeOsceclient
                              , bool CheckDisabled
                              , CheckType checktype )
	{
		// Only the direct "tb_TreeNode" children of the root are read, which are the rows of the
		// table.
		XmlNode docelem = srcdoc.DocumentElement;	// Get root element
		XmlNodeList NodeList = docelem.SelectNodes("tb_TreeNode");

		foreach(XmlNode node in NodeList)
		{
			// These defaults remain for any column the row's element lacks, because WriteXml omits
			// null values.
			string   Guid          = "";
			string   Type          = "";
			string   DisplayName   = "";
			string   ParentGuid    = "";
			string   IconName      = "";
			long     LeftIndex     = -1;
			long     RightIndex    = -1;

			// the following fields are for tooltip display
			string ProductName         = "";
			string ProductVersion      = "";
			string ProductComputerName = "";
			string ProductIPAddress    = "";

			string StatusImageName     = "";
			string ToolTipComment      = "";

			int  ProductType       = 0;
			bool Discard = false;
			int ProductLanguage = 0;
			
			bool isleaf = false;

			for ( int i = 0 ; i < node.ChildNodes.Count; i++ )
			{
				log.DebugFormat("Name = {0}",node.ChildNodes[i].Name );

				if (node.ChildNodes[i].Name == "Guid") 
				{
					Guid = node.ChildNodes[i].InnerText;

					// A row whose Guid is in the discard list stops being scanned and gets no
					// element at all, so its descendants can never be attached or shown.
					if ( !m_discardguidlist.Contains(Guid) )
						continue;
					else
					{
						Discard = true;
						break;
					}
				} 
				else if (node.ChildNodes[i].Name == "Type") 
				{
					Type        = node.ChildNodes[i].InnerText;
				} 
				else if (node.ChildNodes[i].Name == "DisplayName") 
				{
					DisplayName = node.ChildNodes[i].InnerText;
				} 
				else if (node.ChildNodes[i].Name == "ParentGuid") 
				{
					ParentGuid  = node.ChildNodes[i].InnerText;
				} 
				else if (node.ChildNodes[i].Name == "IconName") 
				{
					IconName    = node.ChildNodes[i].InnerText;
					log.DebugFormat("Icon Name = {0}", IconName);
				} 
				else if ( node.ChildNodes[i].Name == "LeftIndex" )
				{
					// Int64.Parse throws on text that is not a number, and the exception leaves
					// ConvertToOboutTree.
					LeftIndex   = Int64.Parse(node.ChildNodes[i].InnerText);
				} 
				else if ( node.ChildNodes[i].Name == "RightIndex" )
				{
					RightIndex  = Int64.Parse(node.ChildNodes[i].InnerText);
				} 
				else if ( node.ChildNodes[i].Name == "ProductLanguage" )
				{
					ProductLanguage  = Int32.Parse(node.ChildNodes[i].InnerText);
                    m_idmappingwrapper.GetAliasNamebyIDFromIDMappingTable(
                                       ProductLanguage, 
                                       "SLF_PRODUCT_TVCS", 
                                       "ProductLanguage");
				}
				// this field is not used
				else if ( node.ChildNodes[i].Name == "MenuVersion" )
				{
                    string menuversion = node.ChildNodes[i].InnerText;
				}
				else if ( node.ChildNodes[i].Name == "ProductType" )
				{
					ProductType = Int32.Parse(node.ChildNodes[i].InnerText);
					// Needs both static wrappers; with ProductType present and the wrappers unset,
					// this call throws.
					ProductName = ConvertProductTypeToProductDisplayName(ProductType);
                    m_idmappingwrapper.GetNamebyIDFromIDMappingTable(
                                        ProductType, 
                                        "SLF_PRODUCT_TVCS", 
                                        "ProductType");
				}
				else if ( node.ChildNodes[i].Name == "ProductVersion" )
				{
					ProductVersion = node.ChildNodes[i].InnerText;
				}
				else if ( node.ChildNodes[i].Name == "ComputerName" )
				{
					ProductComputerName = node.ChildNodes[i].InnerText;
				}
				else if ( node.ChildNodes[i].Name == "IPAddressList" )
				{
					ProductIPAddress = node.ChildNodes[i].InnerText;
				}
				else if ( node.ChildNodes[i].Name == "Status" )	
				{
                    int status = Int32.Parse( node.ChildNodes[i].InnerText );
					// Sets both the status icon path and, through the ref argument, the tooltip
					// text for that icon.
					StatusImageName = GetStatusImageFileName(status, ref ToolTipComment);
					log.DebugFormat("Status Icon Name = {0}", StatusImageName);
				}
				else if (node.ChildNodes[i].Name == "IsLeafNode")
				{
					// WriteXml writes booleans as "true" or "false", which bool.Parse accepts.
					isleaf = bool.Parse(node.ChildNodes[i].InnerText);
				}
			}

			if ( !Discard )
			{
				// Type must parse as an integer; a row with no Type value makes Int32.Parse throw.
				int newType = Int32.Parse(Type);
                switch ( newType )
                {
                    // These three types keep IconName exactly as the table gives it, without a
                    // file check.
                    case (int)EntityMeta.EntityMetaType.EMT_COMPANY :
                    case (int)EntityMeta.EntityMetaType.EMT_CLIENT :
                    case (int)EntityMeta.EntityMetaType.EMT_ODEVICE :
                        break;	  
                    default :
                        // Layout the icons
                        string curappPath = HttpContext.Current.Request.ApplicationPath;
                        string phyAppPath = HttpContext.Current.Request.MapPath(curappPath);
                        string fNameStr = string.Format("{0}/TreeIcons/Icons/{1}", phyAppPath, IconName);
                        if ( !File.Exists(fNameStr) )
                            IconName = "product_entity.gif";

                        break;
                }

				// The element is created in srcdoc but not yet attached anywhere; ConnectNodes
				// attaches it later.
				XmlElement TreeNode = srcdoc.CreateElement(TREENODE_TAG_PREFIX + Guid);
				// Encoding makes markup characters in the name show as text in the rendered node.
				TreeNode.SetAttribute("html", HttpUtility.HtmlEncode(DisplayName));
				TreeNode.SetAttribute("img",  IconName);
				TreeNode.SetAttribute("exp",  Expanded ? "True" : "False");

				StringBuilder url = new StringBuilder();
				// From here on, Discard means that the node gets no subtree link, which is a
				// different meaning from the row skip above.
				Discard = false;

				//Expand to node
				if (SubtreeUrl.Length > 0 && (RightIndex - LeftIndex) > 1)
				{
					log.DebugFormat("ProductType({0}), " +
									"excludeoscedomain({1}), " +
									"ExcludeOsceclient({2}) " +
									"ProductVersion({3}) " +
									"Type({4}), " +
									"LeafNode({5})",
									ProductType, 
									this.excludeoscedomain,
									ExcludeOsceclient,
									ProductVersion,
									newType,
									isleaf);

					if(isleaf)
					{
						Discard = true;
					}
					else if ( ProductType == 15 || AgentlessUtility.IsAgentlessEndpointProduct(ProductType))
					{
                        if (this.excludeoscedomain)
                        {
                            Discard = (newType == (int)EntityMeta.EntityMetaType.EMT_DOMAIN);
                        }
                        else if (ExcludeOsceclient)
                        {
                            try
                            {
                                // Parsing with the invariant culture makes "7.0" read as 7.0
                                // whatever the server locale. A version from 6.5 to 7.3 inclusive
                                // (such as "7.0") drops links on EMT_DOMAIN rows; any other
                                // version (such as "8.0") drops them on EMT_CLIENT rows.
                                if (6.5 <= Double.Parse(ProductVersion, CultureInfo.InvariantCulture)
                                    && Double.Parse(ProductVersion, CultureInfo.InvariantCulture) <= 7.3)
                                {   // 7.x don't want to show OSCE Domain/Group endpoints in Convert-to-Replication tree
                                    Discard = (newType == (int)EntityMeta.EntityMetaType.EMT_DOMAIN);
                                }
                                else
                                {
                                    Discard = (newType == (int)EntityMeta.EntityMetaType.EMT_CLIENT);
                                }
                            }
                            catch (Exception e)
                            {
                                // When the version is empty or not a number, Discard stays false
                                // and the row keeps its link.
                                log.ErrorFormat("Convert product version to double error : {0}", e.Message);
                            }
                        }
					}
					else if (newType == (int)EntityMeta.EntityMetaType.EMT_DOMAIN)
					{
						if (this.excludedomain == true)
						{
							Discard = true;
						}
                        else if (this.excludeclient == true)
                        {
                            Discard = true;
                        }
					}

					if (Discard == false)
					{
						// The query string carries every option, so the subtree page can rebuild
						// its branch with the same settings. Booleans appear as "True" or "False"
						// and CheckType as 0 or 1.
						url.AppendFormat("{0}?RootGuid={1}", SubtreeUrl, Guid);
						url.AppendFormat("&Expanded={0}", Expanded.ToString());
						url.AppendFormat("&EnableChek={0}", EnableChek.ToString());
						url.AppendFormat("&EnablePartial={0}", EnablePartial.ToString());
						url.AppendFormat("&EnableSelect={0}", EnableSelect.ToString());
						url.AppendFormat("&EnableConfigureReplicationFilterSubtree={0}", EnableConfigureReplicationFilterSubtree.ToString());
						url.AppendFormat("&ExcludeOsceclient={0}", ExcludeOsceclient.ToString());
						url.AppendFormat("&CheckDisabled={0}", CheckDisabled.ToString());
						url.AppendFormat("&SubTreeUrl={0}", SubtreeUrl);
						url.AppendFormat("&CheckType={0}", ((int)checktype).ToString() );
						url.AppendFormat("&CheckUpwards={0}", recursivecheckupwards.ToString());
						url.AppendFormat("&ExcludeOscedomain={0}", excludeoscedomain.ToString());
						url.AppendFormat("&ExcludeDomain={0}", excludedomain.ToString());
                        url.AppendFormat("&ExcludeClient={0}", excludeclient.ToString());
					}
				}
				// When no link was built, the attribute is the empty string.
				TreeNode.SetAttribute("url", url.ToString());
				TreeNode.SetAttribute("Type", Type);
				TreeNode.SetAttribute("ParentGuid", ParentGuid);

				// The tooltip has three labelled lines: product name plus version, computer name
				// and IP address list. They are joined by the character references for carriage
				// return and line feed, which become line breaks when the text is placed in an
				// HTML title attribute.
				TreeNode.SetAttribute("EntityTooltip", XmlTreeConvertUtility.XmlTreeConvertUtility.PRODUCT_STRING_ID + HttpUtility.HtmlEncode(ProductName + ProductVersion) + "&#13;&#10;" +
													   XmlTreeConvertUtility.XmlTreeConvertUtility.HOSTNAME_STRING_ID + HttpUtility.HtmlEncode(ProductComputerName) + "&#13;&#10;" +
													   XmlTreeConvertUtility.XmlTreeConvertUtility.IP_ADDRESS_STRING_ID + HttpUtility.HtmlEncode(ProductIPAddress));
				TreeNode.SetAttribute("StatusIconName", StatusImageName);
				TreeNode.SetAttribute("StatusIconTooltip", ToolTipComment);

				// Kept as text so that ComposeHtml can compare them with the pre-checked index
				// ranges.
				TreeNode.SetAttribute("LeftIndex", LeftIndex.ToString());
				TreeNode.SetAttribute("RightIndex", RightIndex.ToString());

				// The upper-case key makes later lookups ignore the letter case of the guid;
				// Hashtable.Add throws ArgumentException if two kept rows share a Guid.
				hashtable.Add(Guid.ToUpper(), TreeNode);
			}
		}
	}

	/// <summary>
	/// Attaches each node to its parent node.
	/// </summary>
	private void ConnectNodes()
	{
		XmlNode docelem = srcdoc.DocumentElement;
		// The rows are read again because the Guid and ParentGuid pairs come from the table
		// itself, while the elements are looked up in the hashtable.
		XmlNodeList NodeList = docelem.SelectNodes("tb_TreeNode");

		bool BIsfindguid = false;
		bool BIsfindparentguid = false;

		foreach(XmlNode node in NodeList)
		{
			string Guid = "";
			string ParentGuid = "";

			BIsfindguid = false;
			BIsfindparentguid = false;

			for ( int i = 0; i < node.ChildNodes.Count; i++ )
			{			
				if (node.ChildNodes[i].Name == "Guid")
				{
					Guid = node.ChildNodes[i].InnerText;
					BIsfindguid = true;
				}
				else if (node.ChildNodes[i].Name == "ParentGuid")
				{
					ParentGuid = node.ChildNodes[i].InnerText;
					BIsfindparentguid = true;
				}

				// Scanning of a row stops as soon as both values are found.
				if (BIsfindguid)
				{
					if (BIsfindparentguid)
					{
						break;
					}
				}
			}

			// Rows with no Guid or no ParentGuid are skipped, so an element without a parent stays
			// at the top level.
			if (Guid.Length <= 0) continue;
			if (ParentGuid.Length <= 0) continue;

            // An element missing here was discarded in EnumerateEdge; its children stay unattached
            // and are never reached from the root.
            XmlNode cur = (XmlNode)hashtable[Guid.ToUpper()];
            XmlNode parent = (XmlNode)hashtable[ParentGuid.ToUpper()];

            if (cur != null && parent != null)
            {
                // AppendChild works in any row order: a child can be put under its parent before
                // that parent is attached to its own parent, because the whole chain is linked
                // once every row is done.
                parent.AppendChild(cur);
            }
        }
    }

	/// <summary>
    /// This method is to generate a obout tree
    /// </summary>
    /// <param name="tree"></param>
    /// <param name="RootGuid"></param>
    /// <param name="EnableCheck"></param>
    /// <param name="PreCheckGuidList"></param>
    /// <param name="PreCheckLeftIndexList"></param>
    /// <param name="PreCheckRightIndexList"></param>
    /// <param name="DisableGuidList"></param>
    /// <param name="EnableSelect"></param>
    /// <param name="CheckDisabled"></param>
    private void ContructOboutTree( ref Tree tree
                                  , string RootGuid
                                  , bool EnableCheck
                                  , string[] PreCheckGuidList
                                  , long[] PreCheckLeftIndexList
                                  , long[] PreCheckRightIndexList
                                  , ref StringCollection DisableGuidList
                                  , bool EnableSelect
                                  , bool CheckDisabled)
	{
        // Get root element
        XmlNode docelem = (XmlNode)hashtable[RootGuid.ToUpper()];

        // ReConstruct
        string RootStringImageHtml = "";
        // If RootGuid matches no kept row, the lookup above yields null and this call throws a
        // NullReferenceException.
        string RootStringHtml = ComposeHtml(docelem, EnableCheck, PreCheckGuidList
                                             , PreCheckLeftIndexList, PreCheckRightIndexList, ref DisableGuidList, EnableSelect, CheckDisabled, out RootStringImageHtml);

        // The root node's text and image come from the same ComposeHtml rules as every other node.
        tree.AddRootNode(RootStringHtml, RootStringImageHtml);

        // Only the root's descendants are rendered; elements attached elsewhere, or not attached
        // at all, do not appear.
        AppendNodeToOboutTree(ref tree, RootGuid, docelem.ChildNodes, EnableCheck
                              , PreCheckGuidList, PreCheckLeftIndexList, PreCheckRightIndexList, ref DisableGuidList, EnableSelect, CheckDisabled);
    }

    /// <summary>   
    /// Composes the html of a tree node.
    /// </summary>
    /// <param name="node"></param>
    /// <param name="EnableCheck"></param>
    /// <param name="PreCheckGuidList"></param>
    /// <param name="PreCheckLeftIndexList"></param>
    /// <param name="PreCheckRightIndexList"></param>
    /// <param name="DisableGuidList"></param>
    /// <param name="EnableSelect"></param>
    /// <param name="CheckDisabled"></param>
    /// <param name="ImageHtml"></param>
    /// <returns></returns>
    private string ComposeHtml( XmlNode node
                              , bool EnableCheck
                              , string[] PreCheckGuidList
                              , long[] PreCheckLeftIndexList
                              , long[] PreCheckRightIndexList
                              , ref StringCollection DisableGuidList
                              , bool EnableSelect
                              , bool CheckDisabled
                              , out string ImageHtml ) 
	{
		string StringHtml     = "";
		// Name is "Node" plus the Guid. It serves as the suffix of the input id, as the input
		// value and as the id passed to onselectednode.
		string Name           = node.Name;

		string StringTableHtml    = node.Attributes["html"].Value;
		ImageHtml             = node.Attributes["img"].Value;

		if (EnableCheck)
		{
			string html1 = "";
			string html2 = "";
			html1 = "trend_OnGetCurrentChecked(this);";
            log.DebugFormat("recursivecheckupwards = {0}", recursivecheckupwards);
            if (recursivecheckupwards == true)
            {
                // Each click first reports the input to trend_OnGetCurrentChecked, then runs the
                // tree's check handler, whose variant depends on recursivecheckupwards.
                html2 = string.Format("onclick='{0} ob_t2c(this)'", html1);
            }
            else
            {
			    html2 = string.Format("onclick='{0} ob_t2c_1(this)'", html1);
            }

            log.DebugFormat("checktype = {0}", checktype);
            if ( checktype == CheckType.CT_checkbox )
            {
                StringHtml = "<input class='c' type='checkbox' " +
                             "id='chk_" + Name + "' " + html2 + 
                             " name='chk_' value='" + Name + "'";
            }
            else if ( checktype == CheckType.CT_radio )
            {
                // Radio inputs get no onclick handler. Because every input shares the name 'chk_',
                // the browser lets only one radio in the tree be selected at a time.
                StringHtml = "<input class='c' type='radio' " +
                             "id='chk_" + Name + "'" +
                             " name='chk_' value='" + Name + "'";
            }

            if ( PreCheckGuidList != null )
            {
			    bool Ischecked = false;
                // The prefix is removed so the bare guid can be compared with the list; this
                // comparison is exact and case-sensitive, unlike the hashtable lookup.
                string Guid = Name.Substring(TREENODE_TAG_PREFIX.Length);
                foreach (string newGuid in PreCheckGuidList)
                {
                    if ( newGuid == Guid)
                    {
					    Ischecked = true;
    				}
                }

                if (Ischecked)
                {	// pre-check
                    StringHtml += " CHECKED ";
                }
                else
                {	// pre-partial-check
                    long LeftIndex  = -1;
                    long RightIndex = -1;
                    // TryParse sets the value to 0 when the attribute text is not a number.
                    long.TryParse(node.Attributes["LeftIndex"].Value, out LeftIndex);
                    long.TryParse(node.Attributes["RightIndex"].Value, out RightIndex);

                    if (PreCheckLeftIndexList != null)
                    {
                        for ( int i = 0; i < PreCheckLeftIndexList.Length; i++)
                        {
                            // The product test excludes nodes whose index parsed to 0. A node
                            // whose range strictly encloses a pre-checked range is marked
                            // partially checked: node 2..11 around pre-checked 4..5 gets class
                            // 'ccc'. PreCheckRightIndexList is read at the same positions, so it
                            // must be at least as long as the left list.
                            if ( LeftIndex * RightIndex != 0 &&
                                LeftIndex < PreCheckLeftIndexList[i] && 
                                RightIndex > PreCheckRightIndexList[i] )
                            {
                                StringHtml = StringHtml.Replace("class='c'", "class='ccc'");
                                break;
                            }
                        }
                    }
                }
            }
            // DisableGuidList is dereferenced whenever EnableCheck is true, so it must be
            // non-null. Its entries are compared with the full name, so they must include the
            // "Node" prefix.
            if ( CheckDisabled == true || DisableGuidList.Contains(Name) == true )
            {
                // disable input control
                StringHtml += " DISABLED ";
            }

            // Closes the input tag and places the label after the control, kept on one line.
            StringHtml += "/><NOBR>" + StringTableHtml + "</NOBR>";
        }
        else if ( EnableSelect == true && DisableGuidList.Contains(Name) == false )
        {
            int type = Int32.Parse( node.Attributes["Type"].Value );
            string iconhtml = "";

            switch ( type )
            {
                // These three types get a clickable label with no status icon and no tooltip.
                case (int)EntityMeta.EntityMetaType.EMT_COMPANY :
                case (int)EntityMeta.EntityMetaType.EMT_CLIENT :
                case (int)EntityMeta.EntityMetaType.EMT_ODEVICE :
                    StringHtml = string.Format("<span onclick=\"onselectednode('{0}')\" ><NOBR>{1}</NOBR></span>",
                                                Name, StringTableHtml);
                    break;

                default :
                    // All other types show their status icon, with its tooltip as the alt text, in
                    // front of a clickable label whose title is the entity tooltip.
                    iconhtml = string.Format("<img src=\"{0}\" align=\"absmiddle\" alt=\"{1}\" />", 
                                             node.Attributes["StatusIconName"].Value,
                                             node.Attributes["StatusIconTooltip"].Value );

                    StringHtml = string.Format("{3}<span onclick=\"onselectednode('{0}')\" title=\"{2}\"><NOBR>{1}</NOBR></span>",
                                                Name, StringTableHtml, node.Attributes["EntityTooltip"].Value, iconhtml);
                    break;
            }

            // The text after the file name starts with a closing double quote and then adds an
            // onclick attribute. If the tree writes the image value inside a double-quoted
            // attribute, clicking the icon also calls onselectednode.
            ImageHtml = node.Attributes["img"].Value + "\" onclick=\"onselectednode('" + Name + "') ";
        }
        else
        {
            StringHtml = "<NOBR>" + StringTableHtml + "</NOBR>";
        }

        return StringHtml;
    }

    /// <summary>
    /// Appends the nodes and their children to the obout tree.
    /// </summary>
    /// <param name="tree"></param>
    /// <param name="RootGuid"></param>
    /// <param name="nodelist"></param>
    /// <param name="EnableCheck"></param>
    /// <param name="PreCheckGuidList"></param>
    /// <param name="PreCheckLeftIndexList"></param>
    /// <param name="PreCheckRightIndexList"></param>
    /// <param name="DisableGuidList"></param>
    /// <param name="EnableSelect"></param>
    /// <param name="CheckDisabled"></param>
    private void AppendNodeToOboutTree( ref Tree tree
                                      , string RootGuid
                                      , XmlNodeList nodelist
                                      , bool EnableCheck
                                      , string[] PreCheckGuidList
                                      , long[] PreCheckLeftIndexList
                                      , long[] PreCheckRightIndexList
                                      , ref StringCollection DisableGuidList
                                      , bool EnableSelect
                                      , bool CheckDisabled )
	{
		//Construct node
		foreach (XmlNode node in nodelist) 
		{
			string ImageHtml = "";
			string StringHtml = ComposeHtml(node, EnableCheck, PreCheckGuidList
                                            , PreCheckLeftIndexList, PreCheckRightIndexList, ref DisableGuidList, EnableSelect, CheckDisabled, out ImageHtml);

			// Direct children of the root element go under the tree id "root". The comparison is
			// case-sensitive, so RootGuid must match the letter case of the table's Guid for these
			// children to be placed there.
			if (TREENODE_TAG_PREFIX + RootGuid == node.ParentNode.Name)
			{
				tree.Add("root", node.Name, StringHtml,
						 node.Attributes["exp"].Value == "True" ? true : false, ImageHtml, node.Attributes["url"].Value);
			}
			else
			{
				// Other nodes go under their parent element's name, which is the id that the
				// parent received when it was added. The walk adds each parent before its
				// children.
				tree.Add(node.ParentNode.Name, node.Name, StringHtml,
						 node.Attributes["exp"].Value == "True" ? true : false, ImageHtml, node.Attributes["url"].Value);
			}

			if (node.ChildNodes.Count > 0)
			{
				// Depth-first recursion; the tree depth sets the recursion depth.
				AppendNodeToOboutTree(ref tree, RootGuid, node.ChildNodes, EnableCheck
                                     , PreCheckGuidList, PreCheckLeftIndexList, PreCheckRightIndexList, ref DisableGuidList, EnableSelect, CheckDisabled);
			}
		}
	}

	// Method		: RemovePrefix
	// Description	: This method is convert TreeViewNodeGuid and TreeViewNodeType to true Guid and true Type.
/// <summary>
/// This method is convert TreeViewNodeGuid and TreeViewNodeType to true Guid and true Type.
/// </summary>
/// <param name="input"></param>
/// <param name="nodetype"></param>
/// <returns></returns>
	public static string RemovePrefix(string input, ref PostbackNodeType nodetype)
	{
		string guid = null;

        // The order matters. "OSCESearch", "LOCSearch" and "CASSearch" all contain "Search", so
        // they must be tested before the plain "Search" case. Although IndexOf finds a tag
        // anywhere, Substring cuts at the prefix length, so the prefix must start the input. For
        // example, "CASSearch" plus a guid yields Substring(9, 36).
        if (-1 != input.IndexOf(OSCE_SEARCH_TAG_PREFIX))
        {
			nodetype = PostbackNodeType.OSCESearch;
            // Search-style inputs must hold a full 36-character guid after the prefix, or
            // Substring throws.
            guid = input.Substring(OSCE_SEARCH_TAG_PREFIX.Length, GUID_LENGTH);
        }
        else if (-1 != input.IndexOf(LOCAL_SEARCH_TAG_PREFIX))
        {
            nodetype = PostbackNodeType.LocSearch;
            guid = input.Substring(LOCAL_SEARCH_TAG_PREFIX.Length, GUID_LENGTH);
        }
        else if (-1 != input.IndexOf(CASCADING_SEARCH_TAG_PREFIX))
        {
			nodetype = PostbackNodeType.CasSearch;
            guid = input.Substring(CASCADING_SEARCH_TAG_PREFIX.Length, GUID_LENGTH);
        }
		else if (-1 != input.IndexOf(SEARCH_TAG_PREFIX))
		{
			nodetype = PostbackNodeType.Search;
			guid = input.Substring(SEARCH_TAG_PREFIX.Length, GUID_LENGTH);
		}
		else if (-1 != input.IndexOf(TREENODE_TAG_PREFIX))
		{
			nodetype = PostbackNodeType.Node;
			// Node inputs keep everything after the prefix, with no length limit.
			guid = input.Substring(TREENODE_TAG_PREFIX.Length);
		}

		// When no prefix matches, the result is null and nodetype keeps the value the caller
		// passed in.
		return guid;
	}

	/// <summary>
	/// Adds the prefix of the node type to a guid.
	/// </summary>
	/// <param name="inputguid"></param>
	/// <param name="nodetype"></param>
	/// <returns></returns>
	public static string AddPrefix(string inputguid, PostbackNodeType nodetype)
	{
		// This is the inverse of RemovePrefix; a nodetype that none of the branches match returns
		// null.
		string name = null;
		if (nodetype == PostbackNodeType.Search)
			name = SEARCH_TAG_PREFIX + inputguid;
		else if (nodetype == PostbackNodeType.Node)
			name = TREENODE_TAG_PREFIX + inputguid;
        else if (nodetype == PostbackNodeType.OSCESearch)
            name = OSCE_SEARCH_TAG_PREFIX + inputguid;
        else if (nodetype == PostbackNodeType.CasSearch)
            name = CASCADING_SEARCH_TAG_PREFIX + inputguid;
        else if (nodetype == PostbackNodeType.LocSearch)
            name = LOCAL_SEARCH_TAG_PREFIX + inputguid;
		return name;
	}

	/// <summary>
	/// Returns the status icon of an entity and sets its tooltip.
	/// </summary>
	/// <param name="status"></param>
	/// <param name="Comment"></param>
	/// <returns></returns>
	protected string GetStatusImageFileName(int status, ref string Comment) 
	{

        // Each known code sets Comment to a localized label and returns a relative icon path. Code
        // 101 uses the offline label with a product-specific icon, and codes 1 and 100 share the
        // online icon.
        if(status == 0)
		{
            Comment = XmlTreeConvertUtility.XmlTreeConvertUtility.DEAD_ID;
			return "../images/ent_dead.gif";
		}

        if(status == 3)
		{
            Comment = XmlTreeConvertUtility.XmlTreeConvertUtility.DISABLE_ID;
			return "../images/ent_disable.gif";
		}

        if(status == 2)
		{
            Comment = XmlTreeConvertUtility.XmlTreeConvertUtility.OFFLINE_ID;
			return "../images/ent_inactive.gif";
		}

        if(status == 101)
		{
            Comment = XmlTreeConvertUtility.XmlTreeConvertUtility.OFFLINE_ID;

			return "../images/ent_product_inactive.gif";
		}

        if(status == 1 || status == 100)
		{
            Comment = XmlTreeConvertUtility.XmlTreeConvertUtility.ONLINE_ID;
			return "../images/ent_active.gif";
		}

        if (status == 102)
		{
			// Code 102 sets the roaming label but returns no icon path.
			Comment = XmlTreeConvertUtility.XmlTreeConvertUtility.ROAMING_ID;

			return "";
		}

		// Any other code returns an empty path and leaves Comment as the caller passed it.
		return "";
	}
	} 
}
