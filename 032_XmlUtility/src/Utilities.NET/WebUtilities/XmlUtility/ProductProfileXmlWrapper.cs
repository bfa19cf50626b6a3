/*
 * Loads a product-profile XML file into a ProductInfos object graph and builds two lookup tables
 * from it: a shared command table taken from the single anti-virus TVCS entry, and a table of
 * ProductProfile objects keyed by type, category, language, menu version and target version. After
 * loading, non-UI commands are dropped from each profile, and commands that also appear in the
 * shared table are swapped for the shared item stamped with the configured system language. Query
 * methods resolve caller profiles through Contain, filter their commands by level and category,
 * merge them by union or intersection, and return the result as new XmlDocuments. ClearResource
 * empties the tables, so queries return null until a LoadFromFile call has built them, and a file
 * watcher bound during loading triggers a reload when the file changes.
 */
using System;
using System.Threading;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
	/// <summary>
	/// Calls members not declared here (log, BindFileChangeEvent, ClearEventResource), and
	/// overrides LoadFromFile and ClearResource.
	/// </summary>
	public class ProductProfileXmlWrapper:XmlWrapper
	{
		/// <summary>
		/// Used in two roles: as the query a caller passes in, and as the cached entry stored in
		/// ProductHashtable. The five identity strings make up the lookup key, and CommandLevel,
		/// when not OP_NOOP, overrides the level passed to the query methods.
		/// </summary>
		public class ProductProfile{
            private string type;
            private string category;
            private string language;
            private string menuversion;
            private string targetversion;
            /// <summary>
            /// Stays null until ConstructAllProductProfile fills it. It maps a command name to its
            /// CommandItem.
            /// </summary>
            private Hashtable commandhashtable=null;
            /// <summary>
            /// OP_NOOP means the query method's own cmdlevel argument is used for this profile.
            /// </summary>
            private CommandLevel cmdlevel=CommandLevel.OP_NOOP;
			public ProductProfile(string type,string category,string language,
                                string menuversion,string targetversion){
                this.type = type;
                this.category = category;
                this.language = language;
                this.menuversion=menuversion;
                this.targetversion=targetversion;
            }

            public string Type{
                get{ return type;}
                set{ type=value;}
            }
            public string Category{
                get{ return category;}
                set{ category=value;}
            }
            public string Language{
                get{ return language;}
                set{ language=value;}
            }
            public string MenuVersion{
                get{ return menuversion;}
                set{ menuversion=value;}
            }
            public string TargetVersion{
                get{return targetversion;}
                set{targetversion=value;}
            }
            public Hashtable CommandHashtable{
                get{return commandhashtable;}
                set{ commandhashtable=value;}
            }
            public CommandLevel CommandLevel{
                get{return cmdlevel;}
                set{ cmdlevel=value;}
            }
		}
		/// <summary>
		/// GetCommandLevelCorrespondString maps each member except OP_NOOP to its attribute string.
		/// OP_NOOP maps to an empty string.
		/// </summary>
		public enum CommandLevel{
			OP_FOLDER_ONLY,		// for non-security agents
			OP_ENTITY_ONLY,		// for non-security agents
			OP_CONTROL_MANAGER_PARENT,	// for non-security agents
			OP_NOOP
		}
		/// <summary>
		/// GetCommandCategoryCorrespondString maps each member to the COMMAND_CATEGORY_ constant
		/// with the same spelling.
		/// </summary>
		public enum Category{ 
			execute,
			configure,
			view,
			nonui,
			execute_nonui,
		}
		/// <summary>
		/// Union keeps the first item seen for each command name across all profiles. Intersection
		/// keeps only the commands found in every resolved profile.
		/// </summary>
		public enum Operation{
			union,            
            intersection,
		}

		/// <summary>
		/// The entry with this type and the anti-virus category supplies the shared command table.
		/// Entries of this type are skipped when per-product profiles are built. The value is also
		/// passed as the product argument to the ID mapping lookup in Contain.
		/// </summary>
		public const string PRODUCT_TYPE_TVCS="SLF_PRODUCT_TVCS";
		public const string PRODUCT_TYPE_WF="WFCategory";
		public const string PRODUCT_COMPONENT_ADDTOPRODUCT_VIEW = "ComponentStatus";

		public const string PRODUCT_CATEGORY_ANTI_VIRUS="ANTI-VIRUS";


		public const string COMMAND_TYPE_SC_CMD_QUERY_STATUS_SUMMARY_REQUEST="SC_CMD_QUERY_STATUS_SUMMARY_REQUEST";
		public const string COMMAND_TYPE_SC_CMD_QUERY_ENTITY_STATUS_REQUEST="SC_CMD_QUERY_ENTITY_STATUS_REQUEST";
		public const string COMMAND_TYPE_SC_CASCADED_CHILD_CM_STATUS_REQUEST="SC_CASCADED_CHILD_CM_STATUS_REQUEST";
		public const string COMMAND_TYPE_SC_GLOBAL_CASCADED_CHILD_CM_STATUS_REQUEST="SC_GLOBAL_CASCADED_CHILD_CM_STATUS_REQUEST";
		public const string COMMAND_TYPE_SC_CMD_QUERY_AV_LOGS_REQUEST="SC_CMD_QUERY_AV_LOGS_REQUEST";
        public const string COMMAND_TYPE_SC_CMD_UI_TVCS_CONFIGURATION_REPLICATION = "SC_CMD_UI_TVCS_CONFIGURATION_REPLICATION";
        public const string COMMAND_TYPE_SC_CMD_UI_TVCS_CONFIGURATION_REPLICATION_TO_FOLDER = "SC_CMD_UI_TVCS_CONFIGURATION_REPLICATION_TO_FOLDER";

        public const string COMMAND_TYPE_SC_CASCADED_REMOTE_LOGON_REQUEST="SC_CASCADED_REMOTE_LOGON_REQUEST";

		/// <summary>
		/// Compared with a command's Category attribute using case-sensitive string equality. A
		/// category of execute_nonui is therefore not treated as nonui by the filter.
		/// </summary>
		public const string COMMAND_CATEGORY_NONUI="nonui";
		public const string COMMAND_CATEGORY_EXECUTE_NONUI="execute_nonui";
		public const string COMMAND_CATEGORY_EXECUTE="execute";
		public const string COMMAND_CATEGORY_CONFIGURE="configure";
		public const string COMMAND_CATEGORY_VIEW="view";

		public const string COMMAND_UIMODULE_CCGI="CCGI";
		public const string COMMAND_UIMODULE_CGIDISPATCHER="CGIDISPATCHER";
		public const string COMMAND_UIMODULE_RELAY="RELAY";
		public const string COMMAND_UIMODULE_SSO_PKI="SSO_PKI";
		public const string COMMAND_UIMODULE_SSO_PKI_REDIRECT="SSO_PKI_REDIRECT";
		public const string COMMAND_UIMODULE_CGICMUIDISPATCHER="CGICMUIDISPATCHER";	// for non-security entity
		public const string COMMAND_UIMODULE_ASPNET="ASP.NET";


		/// <summary>
		/// Element and attribute names written into the documents these query methods build.
		/// </summary>
		public const string XML_DOCUMENT_PRODUCT_INFO="ProductInfo";
		public const string XML_DOCUMENT_PRODUCT_VERSION_INFO="ProductVersionInfo";
		public const string XML_DOCUMENT_ATTRIBUTE_MenuVersion="MenuVersion";
		public const string XML_DOCUMENT_ATTRIBUTE_TargetVersion="TargetVersion";
		public const string XML_DOCUMENT_ATTRIBUTE_Type="Type";
		public const string XML_DOCUMENT_ATTRIBUTE_Category="Category";

		public const string XML_DOCUMENT_COMMANDITEM_ROOT="CommandInfo";
		public const string XML_DOCUMENT_COMMANDITEM="CommandItem";

		public const string XML_DOCUMENT_CONFIGURATIONINFO_ROOT="ConfigurationInfo";
		public const string XML_DOCUMENT_CONFIGURATIONINFO_ITEM="SettingItem";
		public const string XML_DOCUMENT_CONFIGURATIONINFO_ITEM_ATTRIBUTE_DataID="DataID";
		public const string XML_DOCUMENT_CONFIGURATIONINFO_ITEM_ATTRIBUTE_StrID="StrID";
		public const string XML_DOCUMENT_CONFIGURATIONINFO_ITEM_ATTRIBUTE_CmdID="CmdID";
		public const string XML_DOCUMENT_CONFIGURATIONINFO_ITEM_ATTRIBUTE_Version="Version";
		public const string XML_DOCUMENT_CONFIGURATIONINFO_ITEM_ATTRIBUTE_SupportToVersion="SupportToVersion";
		public const string XML_DOCUMENT_CONFIGURATIONINFO_ITEM_ATTRIBUTE_LanguageNeutral="LanguageNeutral";

		public const string XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_AccessPrivilege="AccessPrivilege";
		public const string XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_Category="Category";
		public const string XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_CCGIAlias="CCGIAlias";
		public const string XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_Command="Command";
		public const string XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_CommandLevel="CommandLevel";
		public const string XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_GroupSetting="GroupSetting";
		public const string XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_MenuOrder="MenuOrder";
		public const string XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_Page="Page";
		public const string XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_SystemCommand="SystemCommand";
		public const string XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_UIModule="UIModule";
        public const string XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_Language = "Language";

		public const string XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_CommandLevel_OP_FOLDER_ONLY="OP_FOLDER_ONLY";
		public const string XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_CommandLevel_OP_ENTITY_ONLY="OP_ENTITY_ONLY";
		public const string XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_CommandLevel_OP_CONTROL_MANAGER_PARENT="OP_CONTROL_MANAGER_PARENT";

		/// <summary>
		/// Used in the declaration of every document this class builds.
		/// </summary>
		private const string XML_VERSION="1.0";
		private const string XML_ENCODING="utf-8";

		/// <summary>
		/// Root of the deserialized file. It is null after ClearResource and is replaced on each
		/// successful load.
		/// </summary>
		private ProductInfos			pi;

		/// <summary>
		/// Maps a command name to the CommandItem from the anti-virus TVCS entry. It is null unless
		/// ConstructCALLEDORAllCommands succeeded.
		/// </summary>
		private Hashtable TMCMcommandHashtable;
		/// <summary>
		/// Built with a case-insensitive invariant comparer, so keys that differ only in letter
		/// case, such as language codes, hit the same entry.
		/// </summary>
		private Hashtable ProductHashtable;

		/// <summary>
		/// When true, both command query methods first dump the whole profile table to the relative
		/// file name "aaaa".
		/// </summary>
		private bool debugtrace=false;
        /// <summary>
        /// Static and set once by the static constructor. It is stamped on shared commands and used
        /// as the last-resort language in Contain.
        /// </summary>
        private static string g_Language="";
        /// <summary>
        /// Static and assigned from outside this class. While it is null, Contain skips its
        /// language-mapping retry.
        /// </summary>
        public static IDMappingWrapper idMappingWrapper=null;

		public bool DebugTrace{
			get{return debugtrace;}
			set{debugtrace=value;}
		}
		/// <summary>
		/// Runs once, before the first use of the type. An exception thrown here would make every
		/// later use of the class fail with TypeInitializationException.
		/// </summary>
		static ProductProfileXmlWrapper()
		{
			log4net.Config.XmlConfigurator.Configure();
			
			SystemConfigurationXmlWrapper cfgWrapper=new SystemConfigurationXmlWrapper();
			cfgWrapper.LoadFromFile("");
			g_Language = cfgWrapper.GetValueByParameterName("m_strTMS_Language");
			log.DebugFormat("m_strTMS_Language=({0})", g_Language);
		}
		public ProductProfileXmlWrapper()
		{
		}

		//<comment>
		//	Let this quasi-constructor return any exceptions allows exception handlers
		//	at the caller site to decide what to do.  If in the constructor, these
		//	thing cannot be achieved.
		//<comment>
        public override bool LoadFromFile(string Filename){
			// Stays false when the file has no usable anti-virus TVCS entry. In that case the
			// profile table is never built, and the query methods return null.
			bool status=false;
            
            //May deal with PRODUCT_TYPE_WF in the future so read all info.
			ClearResource();
            {
				// Deserializes the whole file into ProductInfos, skipping comments. Any exception
				// is raised before the tables are rebuilt, and the finally block always closes the
				// reader.
				XmlSerializer xs = new XmlSerializer(typeof(ProductInfos));
				XmlReaderSettings readerSettings = new XmlReaderSettings();
				readerSettings.IgnoreComments = true;

				XmlReader xr=null;
                try
				{
					xr = XmlReader.Create(Filename, readerSettings); 
					pi = (ProductInfos)xs.Deserialize(xr);
				}
				catch (IOException e)
				{
					throw e;
				}
				finally
				{
					if (xr != null)
						xr.Close();
				}
	
                // The order matters here: FilterOutAllProductNonUICommand reads both the shared
                // table and ProductHashtable, so both must be built first.
                status = ConstructCALLEDORAllCommands();
                if(status){
                    ConstructAllProductProfile();
                    FilterOutAllProductNonUICommand();
                }

                // Runs even when status is false, so a later edit to the same file still triggers
                // a reload. It is not reached if deserialization throws.
                BindFileChangeEvent(Filename,new FileWatcherClass.FileChange(FileChange));
            }
            return status;
		}


        /// <summary>
        /// Each table is null-checked, so this can run before the first load. Each profile's
        /// command table is cleared before the profile table itself is dropped.
        /// </summary>
        public override void ClearResource(){
            pi=null;
            if(TMCMcommandHashtable!=null){
			    TMCMcommandHashtable.Clear();
                TMCMcommandHashtable=null;
            }
            if(ProductHashtable!=null){
                IDictionaryEnumerator etr=ProductHashtable.GetEnumerator();
                // The do-while is guarded by the first MoveNext, so an empty table skips the body.
                if(etr.MoveNext())
                do{
                    ProductProfile profile=(ProductProfile)etr.Value;
                    if(profile.CommandHashtable!=null){
                        profile.CommandHashtable.Clear();
                        profile.CommandHashtable=null;
                    }
                }while(etr.MoveNext());
                ProductHashtable.Clear();
                ProductHashtable=null;
            }
            ClearEventResource();
        }


        /// <summary>
        /// Stops at the first entry whose type is TVCS and whose category is ANTI-VIRUS. That entry
        /// must have exactly one ProductVersionInfo: a missing array or two versions returns false
        /// and leaves the table null. If no entry matches, the result is also false.
        /// </summary>
        private bool ConstructCALLEDORAllCommands(){
            bool status=false;

            for(int i=0;i<pi.Items.Length;i++){
                ProductInfosProductInfo product = (ProductInfosProductInfo)pi.Items[i];
                if(product.Type==PRODUCT_TYPE_TVCS && product.Category==PRODUCT_CATEGORY_ANTI_VIRUS){
                    if(product.ProductVersionInfo == null){
                        status = false;
                        break;
                    }

                    if(product.ProductVersionInfo.Length > 1 ){
                        status=false;
                        break;
                    }

                    status=true;
                    TMCMcommandHashtable = new Hashtable();
                    AddCommandListInHash(product.ProductVersionInfo[0].CommandInfo,TMCMcommandHashtable);
                    break;
                }
            }
            return status;
        }
        /// <summary>
        /// Keeps the first item for each command name, with two exceptions. A later item whose
        /// category is not nonui replaces a stored nonui item, and a later ASP.NET item replaces
        /// whatever is stored. Example: A(nonui, CCGI), then A(view, CCGI), keeps the view item; a
        /// following A(execute, ASP.NET) replaces that. Both tests use the item that was stored
        /// before this pass.
        /// </summary>
        private void AddCommandListInHash(CommandItem[] cmditem, Hashtable hashtable){
            for(int cmd=0; cmd<cmditem.Length; cmd++){
                if(!hashtable.Contains(cmditem[cmd].Command)){
                    hashtable.Add(cmditem[cmd].Command, cmditem[cmd]);
                }
 
                else{
                    CommandItem tmp = (CommandItem)hashtable[cmditem[cmd].Command];

                    //If the command is in both non-UI category and another category, use currentCmd's category
                    if ((tmp.Category == COMMAND_CATEGORY_NONUI) &&
                        (cmditem[cmd].Category!=COMMAND_CATEGORY_NONUI)) {
                        //remove this tmp command and configure with currentCmd's setting
                        hashtable.Remove(cmditem[cmd].Command);
                        // Remove followed by Add keeps the table to one entry per command name,
                        // because Hashtable.Add throws on a duplicate key.
                        hashtable.Add(cmditem[cmd].Command, cmditem[cmd]);
                    }

                    //If have two same commands, one is ASP.NET, another is others, use ASP.NET
                    if (cmditem[cmd].UIModule == COMMAND_UIMODULE_ASPNET) {
                        // This test is independent of the one above, so an ASP.NET item wins even
                        // after the nonui replacement has just run.
                        hashtable.Remove(cmditem[cmd].Command);
                        hashtable.Add(cmditem[cmd].Command, cmditem[cmd]);
                    }
                }
            }
        }

           

        /// <summary>
        /// Overwrites the file with the command count, then one command name per line, in Hashtable
        /// enumeration order rather than file order. Nothing is written if the shared table was
        /// never built.
        /// </summary>
        public void FlushAllCommandsToFile(string fileName) {
            if (TMCMcommandHashtable != null) {
		    using (StreamWriter wr = new StreamWriter(fileName, false)) {
				     IDictionaryEnumerator hashEnum = TMCMcommandHashtable.GetEnumerator();
                    wr.WriteLine(TMCMcommandHashtable.Count);
				    if (hashEnum.MoveNext())
				    do {
					     wr.WriteLine((string)	hashEnum.Key);
				    }while (hashEnum.MoveNext());
		        }
            }
        }


        /// <summary>
        /// Switches the thread culture to en-US so that double.Parse and string.Format use '.' as
        /// the decimal separator, then restores it at the end. Entries of TVCS type and entries
        /// without version info are skipped. Each remaining version info yields one profile, keyed
        /// after its versions are normalized.
        /// </summary>
        private void ConstructAllProductProfile(){
            log.Info("ConstructAllProductProfile==>");
			ProductHashtable = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
			CultureInfo oCI = Thread.CurrentThread.CurrentCulture;
            log.InfoFormat("Original Culture={0}", Thread.CurrentThread.CurrentCulture.Name);
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            log.InfoFormat("New Culture={0}", Thread.CurrentThread.CurrentCulture.Name);
            for(int i=0;i<pi.Items.Length;i++){
                ProductInfosProductInfo product = (ProductInfosProductInfo)pi.Items[i];
                // The shared TVCS entry is handled by ConstructCALLEDORAllCommands, so it never
                // becomes a keyed profile.
                if(product.Type==PRODUCT_TYPE_TVCS || product.ProductVersionInfo==null) 
                    continue;
                for(int v=0;v<product.ProductVersionInfo.Length;v++){
                    // The profile is built from the strings as read from the file. Its MenuVersion
                    // and TargetVersion keep the file's spelling, while the key below uses the
                    // normalized form.
                    ProductProfile profile=new ProductProfile(product.Type, product.Category,
                                                                product.ProductVersionInfo[v].Language,
                                                                product.ProductVersionInfo[v].MenuVersion,
                                                                product.ProductVersionInfo[v].TargetVersion);
                    profile.CommandHashtable=new Hashtable();
                    AddCommandListInHash(product.ProductVersionInfo[v].CommandInfo,profile.CommandHashtable);
                    log.InfoFormat("original MenuVersion={0}, original TargetVersion={1}", product.ProductVersionInfo[v].MenuVersion, product.ProductVersionInfo[v].TargetVersion);
                    try{
                        // Normalizes the versions through a double and writes the result back into
                        // pi, under en-US. Example: "1.20" becomes "1.2", and "2.0" becomes "2".
                        product.ProductVersionInfo[v].MenuVersion = string.Format("{0}", double.Parse(product.ProductVersionInfo[v].MenuVersion, Thread.CurrentThread.CurrentCulture.NumberFormat));
                        product.ProductVersionInfo[v].TargetVersion= string.Format("{0}", double.Parse(product.ProductVersionInfo[v].TargetVersion, Thread.CurrentThread.CurrentCulture.NumberFormat));  
                        log.InfoFormat("double MenuVersion={0}, double TargetVersion={1}", product.ProductVersionInfo[v].MenuVersion, product.ProductVersionInfo[v].TargetVersion);
                    }
                    catch(FormatException)
                    {
                        // Reached when a version such as "1.2.3" does not parse; it is cut to
                        // "1.2". If MenuVersion was already normalized before TargetVersion threw,
                        // it has at most one dot and passes through unchanged.
                        product.ProductVersionInfo[v].MenuVersion = CorrectVersionFormat(product.ProductVersionInfo[v].MenuVersion, Thread.CurrentThread.CurrentCulture);
                        product.ProductVersionInfo[v].TargetVersion = CorrectVersionFormat(product.ProductVersionInfo[v].TargetVersion, Thread.CurrentThread.CurrentCulture);
                        log.InfoFormat("formalized MenuVersion={0}, formalized TargetVersion={1}", product.ProductVersionInfo[v].MenuVersion, product.ProductVersionInfo[v].TargetVersion);
                    }
                    
                    // The fields are joined with no separator. Menu "1.2" and target "2" give a
                    // key ending in "1.22", the same form that Contain builds.
                    string key=product.Type+product.Category+product.ProductVersionInfo[v].Language
                                +product.ProductVersionInfo[v].MenuVersion+product.ProductVersionInfo[v].TargetVersion;

                    // When a duplicate key appears, the first profile is kept, together with its
                    // command table.
                    if(!ProductHashtable.Contains(key)){
                        log.InfoFormat("add Hash key({0}) in Product Hashtable", key);
                        ProductHashtable.Add(key, profile);
                    }
                }
            }
			// Restores the culture saved above. Contain repeats the same switch around its own
			// parsing.
			Thread.CurrentThread.CurrentCulture = oCI;
            log.InfoFormat("Restored Culture={0}", Thread.CurrentThread.CurrentCulture.Name);
            log.Info("ConstructAllProductProfile<==");

        }

    
        /// <summary>
        /// Runs only after the shared table was built. The keys are copied into an array first
        /// because a Hashtable cannot be modified while its key collection is being enumerated.
        /// Items in the nonui category are removed. Other items found in the shared table are
        /// replaced by that shared instance, so every profile holding that command refers to one
        /// object.
        /// </summary>
        private void FilterOutAllProductNonUICommand(){
            IDictionaryEnumerator etr=ProductHashtable.GetEnumerator();
            if(etr.MoveNext())
            do{
                ProductProfile profile=(ProductProfile)etr.Value;
                string[] keys=new string[profile.CommandHashtable.Count];
                profile.CommandHashtable.Keys.CopyTo(keys,0);
                foreach(string key in keys){
                    CommandItem cmditem=(CommandItem)profile.CommandHashtable[key];
                    if(cmditem.Category==COMMAND_CATEGORY_NONUI){
                        profile.CommandHashtable.Remove(key);
                    }
                    else if( TMCMcommandHashtable[key]!=null) {
                        CommandItem cit=(CommandItem)TMCMcommandHashtable[key];
						// Mutates the shared CommandItem itself. The language stamp is therefore
						// visible through the shared table and through every profile that holds
						// the item.
						cit.languageField = ProductProfileXmlWrapper.g_Language;
                        profile.CommandHashtable.Remove(key);
                        profile.CommandHashtable.Add(key, cit);
                    }
                }
            }while(etr.MoveNext());
        }

        /// <summary>
        /// Writes the profile count, then for each profile its key, its command count, each
        /// non-null field of every command on its own line, "===" after each command, and a long
        /// rule after each profile. The file is overwritten.
        /// </summary>
        public void FlushAllProductCommandsToFile(string FileName){
            if(ProductHashtable!=null){
		        using (StreamWriter wr = new StreamWriter(FileName, false)) {
				    IDictionaryEnumerator hashEnum = ProductHashtable.GetEnumerator();
                    wr.WriteLine(ProductHashtable.Count);
				    if (hashEnum.MoveNext())
				    do {
						wr.WriteLine((string)hashEnum.Key); 	
                        ProductProfile pp=(ProductProfile)hashEnum.Value;
                        IDictionaryEnumerator etr=pp.CommandHashtable.GetEnumerator();
                        wr.WriteLine(pp.CommandHashtable.Count);
                        if(etr.MoveNext())
                        do{
                            CommandItem cmdItem=(CommandItem)etr.Value;

                            if( cmdItem.Command != null)
                                wr.WriteLine("{0}",cmdItem.Command);	
                            if( cmdItem.AccessPrivilege != null)
                                wr.WriteLine("{0}",cmdItem.AccessPrivilege);
                            if( cmdItem.Category != null)
                                wr.WriteLine("{0}",cmdItem.Category);
                            if( cmdItem.CCGIAlias != null)
                                wr.WriteLine("{0}",cmdItem.CCGIAlias);
                            if( cmdItem.CommandLevel != null)
                                wr.WriteLine("{0}",cmdItem.CommandLevel);
                            if( cmdItem.GroupSetting != null)
                                wr.WriteLine("{0}",cmdItem.GroupSetting);
                            if( cmdItem.MenuOrder != null) 
                                wr.WriteLine("{0}",cmdItem.MenuOrder);
                            if( cmdItem.Page != null)
                                wr.WriteLine("{0}",cmdItem.Page);
                            if( cmdItem.SystemCommand != null)
                                wr.WriteLine("{0}",cmdItem.SystemCommand);
                            if( cmdItem.UIModule != null)
                                wr.WriteLine("{0}",cmdItem.UIModule);
						wr.WriteLine("===");
                        }while(etr.MoveNext());
						wr.WriteLine("==========================================");
				    } while (hashEnum.MoveNext());
		        }
            }
        }

        // Only UI related command. The non-UI category has been filtered out.
		public XmlDocument  GetCommandXmlDocumentByProducts(ProductProfile[] pps, CommandLevel cmdlevel, 
			Category cmdcategory, Operation operation){
            // Returns null when no profile table has been built. Input profiles that Contain
            // cannot resolve are skipped. The cached profile's commands are then filtered by level
            // and category, and merged by the requested operation.
            log.Info("GetCommandXmlDocumentByProducts==>");
            XmlDocument xmlReturnDoc = null;
            if(debugtrace){
                FlushAllProductCommandsToFile("aaaa");
            }

            if(ProductHashtable!=null){
			    ArrayList arrayOrderCmd = new ArrayList();
				ArrayList arrayTempOrderCmd = new ArrayList();

                // OP_NOOP maps to an empty string. With OP_NOOP on both the call and the profile,
                // only commands whose CommandLevel attribute is empty pass, while commands with no
                // CommandLevel attribute pass at every level.
                string strCmdLevel=GetCommandLevelCorrespondString(cmdlevel);
                string strCmdCategory=GetCommandCategoryCorrespondString(cmdcategory);
                // The returned array follows Hashtable enumeration order, not the caller's order.
                // That order decides which profile seeds an intersection and which item wins a
                // union.
                pps = RemoveDuplicateProductProfile(pps);
                for(int i=0;i<pps.Length;i++){
                    ProductProfile profile=null;
                    string languageVersion=string.Empty;
                    // Contain rewrites pps[i]'s versions, and possibly its language, in place.
                    if((profile=Contain(pps[i],ref languageVersion))!=null){
                        log.Info("find in hash table");
                        IDictionaryEnumerator etr=profile.CommandHashtable.GetEnumerator();
                        if(etr.MoveNext())
                        do{
                            CommandItem singleCmd=(CommandItem)etr.Value;
                            // The default written here stays on the cached item, so later queries
                            // see this language as well.
                            if (singleCmd.languageField.Length <= 0)
                            {
                                singleCmd.languageField = profile.Language; // the cached profile's own, whatever the caller's spelling
                            }
                            // add cmdlevel checking
                            if(singleCmd.CommandLevel!=null){
                                // A level set on the profile takes precedence over the level
                                // passed to the method.
                                if(pps[i].CommandLevel!=CommandLevel.OP_NOOP){
                                    if(singleCmd.CommandLevel != GetCommandLevelCorrespondString(pps[i].CommandLevel)){
                                        continue;
                                    }
                                }
                                else{
                                    if(singleCmd.CommandLevel != strCmdLevel){
                                        continue;
                                    }
                                }
                            }
                            // add cmdcategory checking
                            if(singleCmd.Category==null || singleCmd.Category == strCmdCategory){
								// The category test above also admits commands with no Category,
								// which GetCategorizedProdcutCmds excludes.
								if (operation == Operation.union)
								{
									// This is a linear search by command name, so the first
									// resolved profile's item wins.
									bool duplicate = false;
									for (int j=0; j<arrayOrderCmd.Count; j++)
									{
										CommandItem element = (CommandItem)arrayOrderCmd[j];
										if( element.Command == singleCmd.Command ) {
											duplicate = true;
											break;
										}
									}
									if (!duplicate)
										arrayOrderCmd.Add(singleCmd);
								}
								else if (operation == Operation.intersection)
								{
						            // The first resolved input seeds the list. If pps[0] is not
						            // found, nothing is seeded, and every later round finds no
						            // matches, so the result is empty.
						            if( i == 0) {
										arrayOrderCmd.Add(singleCmd);
									} 
									else {
										//Search if the singleCmd is existing in arrayOrderCmd
										for (int j=0; j<arrayOrderCmd.Count; j++)
										{
											CommandItem element = (CommandItem)arrayOrderCmd[j];
											if( element.Command == singleCmd.Command ) {
												// Stores the current profile's item, so each
												// surviving command carries the item from the latest
												// profile.
												arrayTempOrderCmd.Add(singleCmd);
												break;
											}
										}
									}
								}
                            }
                        }while(etr.MoveNext());

                        // Runs only for a profile that was found, so an unresolved later profile
                        // does not narrow the result. Example: P1{A,B,C}, P2{B,C,D}, P3{C} gives
                        // [A,B,C], then [B,C], then [C].
                        if( operation == Operation.intersection && i > 0 ) {
							arrayOrderCmd.Clear();
							for (int j=0; j<arrayTempOrderCmd.Count; j++)
							{
								CommandItem element = (CommandItem)arrayTempOrderCmd[j];
								arrayOrderCmd.Add(element);
							}
							arrayTempOrderCmd.Clear();
						}
                    }
                }

				//Product Profile and UI command have been checked, we can produce the xml doc.

                xmlReturnDoc=new XmlDocument();
                // The declaration is inserted before the root so that it comes first in the
                // document.
                XmlElement xmlRoot=xmlReturnDoc.CreateElement(XML_DOCUMENT_COMMANDITEM_ROOT);
                xmlReturnDoc.AppendChild(xmlRoot);
                XmlDeclaration xmldecl=xmlReturnDoc.CreateXmlDeclaration(XML_VERSION,XML_ENCODING,null);
                XmlElement root=xmlReturnDoc.DocumentElement;
                xmlReturnDoc.InsertBefore(xmldecl,root);
                // The command elements follow the order of the merged list.
                IEnumerator cmditems=arrayOrderCmd.GetEnumerator();
                while(cmditems.MoveNext()){
                    CommandItem singleCmd=(CommandItem)cmditems.Current;
                    xmlRoot=xmlReturnDoc.CreateElement(XML_DOCUMENT_COMMANDITEM);
                    SetCommandItem(singleCmd,ref xmlRoot);
                    root.AppendChild(xmlRoot);
                }
                log.Info(xmlReturnDoc.OuterXml);
            }
            log.Info("GetCommandXmlDocumentByProducts<==");
            return xmlReturnDoc;
		}

        public XmlDocument GetCategorizedCommandXmlDocument(ProductProfile[] pps, CommandLevel cmdlevel, Category cmdcategory){
            // Groups commands under one ProductVersionInfo element per resolved profile that has
            // at least one match. Returns null when no profile table has been built. The group
            // attributes come from the cached profile, so they show its spelling. A cached profile
            // reached by two distinct inputs appears twice.
            log.Info("GetCategorizedCommandXmlDocument==>");
            XmlDocument xmlReturnDoc = null;
            if(debugtrace){
                FlushAllProductCommandsToFile("aaaa");
            }

            if(ProductHashtable != null) {
                ArrayList arrayProductCmd = new ArrayList();

                string strCmdLevel=GetCommandLevelCorrespondString(cmdlevel);
                string strCmdCategory=GetCommandCategoryCorrespondString(cmdcategory);
                pps = RemoveDuplicateProductProfile(pps);
                for(int i=0;i<pps.Length;i++){
                    GetCategorizedProdcutCmds(pps[i],strCmdLevel,strCmdCategory,ref arrayProductCmd);
                }

                xmlReturnDoc=new XmlDocument();
                XmlElement xmlRoot=xmlReturnDoc.CreateElement(XML_DOCUMENT_PRODUCT_INFO);
                xmlReturnDoc.AppendChild(xmlRoot);
                XmlDeclaration xmldecl=xmlReturnDoc.CreateXmlDeclaration(XML_VERSION,XML_ENCODING,null);
                XmlElement root=xmlReturnDoc.DocumentElement;
                xmlReturnDoc.InsertBefore(xmldecl,root);
                // Each element was added as a KeyValuePair by GetCategorizedProdcutCmds, so this
                // foreach cast holds.
                foreach(KeyValuePair<ProductProfile, ArrayList> item in arrayProductCmd){
                    ProductProfile profile = item.Key;
                    ArrayList arrayProductCommand = item.Value;
					XmlElement xmlProfileRoot = xmlReturnDoc.CreateElement(XML_DOCUMENT_PRODUCT_VERSION_INFO);
					// Uses the command-item Language attribute name, with the cached profile's
					// language as the value.
					xmlProfileRoot.SetAttribute(ProductProfileXmlWrapper.XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_Language, profile.Language);
					xmlProfileRoot.SetAttribute(ProductProfileXmlWrapper.XML_DOCUMENT_ATTRIBUTE_MenuVersion, profile.MenuVersion);
					xmlProfileRoot.SetAttribute(ProductProfileXmlWrapper.XML_DOCUMENT_ATTRIBUTE_TargetVersion, profile.TargetVersion);
					xmlProfileRoot.SetAttribute(ProductProfileXmlWrapper.XML_DOCUMENT_ATTRIBUTE_Type, profile.Type);
					xmlProfileRoot.SetAttribute(ProductProfileXmlWrapper.XML_DOCUMENT_ATTRIBUTE_Category, profile.Category);
                    foreach(CommandItem cmditem in arrayProductCommand) {
                        xmlRoot=xmlReturnDoc.CreateElement(XML_DOCUMENT_COMMANDITEM);
                        SetCommandItem(cmditem,ref xmlRoot);
						xmlProfileRoot.AppendChild(xmlRoot);
                    }
					root.AppendChild(xmlProfileRoot);
                }
                log.Info(xmlReturnDoc.OuterXml);
            }
            log.Info("GetCategorizedCommandXmlDocument<==");
            return xmlReturnDoc;
        }
        /// <summary>
        /// Applies the same level filter as GetCommandXmlDocumentByProducts. Here, though, the
        /// category must be non-null and equal, so commands without a Category are left out.
        /// </summary>
        private void GetCategorizedProdcutCmds(ProductProfile profile,string strCommandLevel,string strCommandCategory,ref ArrayList alProducts){
            ArrayList arraySingleProduct=new ArrayList();
            ProductProfile profileOnMemeory=null;
            string languageVersion=string.Empty;
            if((profileOnMemeory=Contain(profile,ref languageVersion))!=null){
                log.Info("find in hash table");
                IDictionaryEnumerator etr=profileOnMemeory.CommandHashtable.GetEnumerator();
                if(etr.MoveNext())
                do{
                    CommandItem singleCmd=(CommandItem)etr.Value;
                    if (singleCmd.languageField.Length <= 0)
                    {
                        singleCmd.languageField = profileOnMemeory.Language; // the cached profile's own, whatever the caller's spelling
                    }
                    // add cmdlevel checking
                    if(singleCmd.CommandLevel!=null){
                        if(profile.CommandLevel!=CommandLevel.OP_NOOP){
                            if(singleCmd.CommandLevel != GetCommandLevelCorrespondString(profile.CommandLevel)){
                                continue;
                            }
                        }
                        else{
                            if(singleCmd.CommandLevel != strCommandLevel){
                                continue;
                            }
                        }
                    }
                    // add cmdcategory checking
                    if(singleCmd.Category!=null && singleCmd.Category == strCommandCategory){
						arraySingleProduct.Add(singleCmd);
                    }
                }while(etr.MoveNext());
				// Profiles with no matching command add no group.
				if (arraySingleProduct.Count > 0){
					alProducts.Add(new KeyValuePair<ProductProfile, ArrayList>(profileOnMemeory, arraySingleProduct));
				}
            }
        }
            
        /// <summary>
        /// Copies each non-null field into an attribute of the same meaning. Language is always
        /// written, using the value the callers defaulted beforehand.
        /// </summary>
        private void SetCommandItem(CommandItem cmditem, ref XmlElement elem)
        {
            if( cmditem.AccessPrivilege != null)
                elem.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_AccessPrivilege,cmditem.AccessPrivilege);
            if( cmditem.Category != null)
                elem.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_Category,cmditem.Category);
			if( cmditem.CCGIAlias != null)
                elem.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_CCGIAlias,cmditem.CCGIAlias);
			if( cmditem.Command != null)
                elem.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_Command,cmditem.Command);
			if( cmditem.CommandLevel != null)
                elem.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_CommandLevel,cmditem.CommandLevel);
			if( cmditem.GroupSetting != null)
                elem.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_GroupSetting,cmditem.GroupSetting);
			if( cmditem.MenuOrder != null)
                elem.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_MenuOrder,cmditem.MenuOrder);
			if( cmditem.Page != null)
                elem.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_Page,cmditem.Page);
			if( cmditem.SystemCommand != null)
                elem.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_SystemCommand,cmditem.SystemCommand);
			if( cmditem.UIModule != null)
                elem.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_UIModule,cmditem.UIModule);
            elem.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_Language, cmditem.languageField);
        }

        /// <summary>
        /// Any value not listed, OP_NOOP included, yields an empty string, which only matches an
        /// empty CommandLevel attribute.
        /// </summary>
        private string GetCommandLevelCorrespondString(CommandLevel cmdlevel){
            string strCmdLevel="";
            switch(cmdlevel){
				case CommandLevel.OP_FOLDER_ONLY:
                    strCmdLevel=XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_CommandLevel_OP_FOLDER_ONLY;
                    break;
				case CommandLevel.OP_ENTITY_ONLY:
                    strCmdLevel=XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_CommandLevel_OP_ENTITY_ONLY;
                    break;
				case CommandLevel.OP_CONTROL_MANAGER_PARENT:
                    strCmdLevel=XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_CommandLevel_OP_CONTROL_MANAGER_PARENT;
                    break;
            }
            return strCmdLevel;
        }

        /// <summary>
        /// Any value outside the listed cases, such as a cast integer, yields an empty string.
        /// </summary>
        private string GetCommandCategoryCorrespondString(Category cmdcategory){
            string strCmdCategory="";
            switch(cmdcategory){
                case Category.execute:
                    strCmdCategory=COMMAND_CATEGORY_EXECUTE;
                    break;
                case Category.configure:
                    strCmdCategory=COMMAND_CATEGORY_CONFIGURE;
                    break;
                case Category.view:
                    strCmdCategory=COMMAND_CATEGORY_VIEW;
                    break;
                case Category.nonui:
                    strCmdCategory=COMMAND_CATEGORY_NONUI;
                    break;
                case Category.execute_nonui:
                    strCmdCategory=COMMAND_CATEGORY_EXECUTE_NONUI;
                    break;
            }
            return strCmdCategory;
        
        }	


        /// <summary>
        /// Scans pi directly and returns the first matching version that has ConfigurationInfo, or
        /// null. The caller's versions are normalized with the invariant culture and compared with
        /// the stored values, which loading normalized in place. Example: "1.20" becomes "1.2" and
        /// matches. A value such as "1.2.3" makes double.Parse throw FormatException to the caller,
        /// since CorrectVersionFormat is not used here.
        /// </summary>
        public XmlDocument GetConfigurationInfoXmlDocumentByProduct(ProductProfile pp){
            XmlDocument xmlReturnDoc=null;
            if(pi!=null){
                for(int i=0;i<pi.Items.Length;i++){
                    ProductInfosProductInfo product=(ProductInfosProductInfo)pi.Items[i];
                    if(product.Category==pp.Category && product.Type==pp.Type){
                        for(int j=0;j<product.ProductVersionInfo.Length;j++){
                            ProductInfosProductInfoProductVersionInfo pvi=product.ProductVersionInfo[j];
                            // The language comparison is case-sensitive, unlike the profile
                            // table's keys.
                            if(pvi.Language == pp.Language 
                                && pvi.MenuVersion == string.Format(CultureInfo.InvariantCulture,"{0}",double.Parse(pp.MenuVersion,CultureInfo.InvariantCulture))
                                && pvi.TargetVersion == string.Format(CultureInfo.InvariantCulture,"{0}",double.Parse(pp.TargetVersion,CultureInfo.InvariantCulture))
                                && pvi.ConfigurationInfo!=null){
                                xmlReturnDoc=new XmlDocument();
                                XmlElement xmlRoot=xmlReturnDoc.CreateElement(XML_DOCUMENT_CONFIGURATIONINFO_ROOT);
                                xmlReturnDoc.AppendChild(xmlRoot);
                                XmlDeclaration xmldecl=xmlReturnDoc.CreateXmlDeclaration(XML_VERSION,XML_ENCODING,null);
                                XmlElement root=xmlReturnDoc.DocumentElement;
                                xmlReturnDoc.InsertBefore(xmldecl,root);
                                for(int k=0;k<pvi.ConfigurationInfo.Length;k++){
		                            xmlRoot=xmlReturnDoc.CreateElement(XML_DOCUMENT_CONFIGURATIONINFO_ITEM);
                                    if( pvi.ConfigurationInfo[k].DataID != null)
                                        xmlRoot.SetAttribute(XML_DOCUMENT_CONFIGURATIONINFO_ITEM_ATTRIBUTE_DataID,pvi.ConfigurationInfo[k].DataID);
                                    if( pvi.ConfigurationInfo[k].StrID != null)
                                        xmlRoot.SetAttribute(XML_DOCUMENT_CONFIGURATIONINFO_ITEM_ATTRIBUTE_StrID,pvi.ConfigurationInfo[k].StrID);
                                    if( pvi.ConfigurationInfo[k].CmdID != null)
                                        xmlRoot.SetAttribute(XML_DOCUMENT_CONFIGURATIONINFO_ITEM_ATTRIBUTE_CmdID,pvi.ConfigurationInfo[k].CmdID);
                                    if( pvi.ConfigurationInfo[k].Version != null)
                                        xmlRoot.SetAttribute(XML_DOCUMENT_CONFIGURATIONINFO_ITEM_ATTRIBUTE_Version,pvi.ConfigurationInfo[k].Version);
                                    if( pvi.ConfigurationInfo[k].SupportToVersion != null)
                                        xmlRoot.SetAttribute(XML_DOCUMENT_CONFIGURATIONINFO_ITEM_ATTRIBUTE_SupportToVersion,pvi.ConfigurationInfo[k].SupportToVersion);
                                    if( pvi.ConfigurationInfo[k].LanguageNeutral!= null)
                                        xmlRoot.SetAttribute(XML_DOCUMENT_CONFIGURATIONINFO_ITEM_ATTRIBUTE_LanguageNeutral,pvi.ConfigurationInfo[k].LanguageNeutral);
                                    root.AppendChild(xmlRoot);
                                }
                                return xmlReturnDoc;
                            }
                        }
                    }
                }
            }
            return xmlReturnDoc;
        }

        /// <summary>
        /// Returns one type per item, including TVCS and repeated types. When nothing is loaded it
        /// returns an empty array, not null.
        /// </summary>
        public string[] GetAllProductTypes(){
            string[] strTypes=new string[pi!=null ? pi.Items.Length : 0];
            if(pi!=null){
                for(int i=0;i<pi.Items.Length;i++){
                    strTypes[i]=((ProductInfosProductInfo)pi.Items[i]).Type;
                }
            }
            return strTypes;
        }

        /// <summary>
        /// Waits one second on the watcher's callback thread, then asks XmlResourceManager to
        /// reload from the changed path.
        /// </summary>
        private void FileChange(object sender,FileSystemEventArgs e){
            Thread.Sleep(1000);
            XmlResourceManager.ReloadProductProfile(e.FullPath);
        }

		/// <summary>
		/// Appends a CommandItem element for the named command from the shared table to doc's root
		/// element; doc must already have a root. Unlike SetCommandItem, it writes no Language
		/// attribute. An unknown command, or a table that was never built, leaves doc unchanged.
		/// </summary>
		public void AppendXmlNodeFromCALLEDORProfile(string Command, XmlDocument doc){
			if(TMCMcommandHashtable!=null){
				CommandItem cmditem=(CommandItem)TMCMcommandHashtable[Command];
				if(cmditem!=null){
					XmlElement xmlRoot = doc.CreateElement(XML_DOCUMENT_COMMANDITEM);
					if( cmditem.AccessPrivilege != null)
						xmlRoot.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_AccessPrivilege,cmditem.AccessPrivilege);
					if( cmditem.Category != null)
						xmlRoot.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_Category,cmditem.Category);
					if( cmditem.CCGIAlias != null)
						xmlRoot.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_CCGIAlias,cmditem.CCGIAlias);
					if( cmditem.Command != null)
						xmlRoot.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_Command,cmditem.Command);
					if( cmditem.CommandLevel != null)
						xmlRoot.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_CommandLevel,cmditem.CommandLevel);
					if( cmditem.GroupSetting != null)
						xmlRoot.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_GroupSetting,cmditem.GroupSetting);
					if( cmditem.MenuOrder != null)
						xmlRoot.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_MenuOrder,cmditem.MenuOrder);
					if( cmditem.Page != null)
						xmlRoot.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_Page,cmditem.Page);
					if( cmditem.SystemCommand != null)
						xmlRoot.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_SystemCommand,cmditem.SystemCommand);
					if( cmditem.UIModule != null)
						xmlRoot.SetAttribute(XML_DOCUMENT_COMMANDITEM_ATTRIBUTE_UIModule,cmditem.UIModule);
					doc.DocumentElement.AppendChild(xmlRoot);
				}
			}
		}

                    
        // RM customers didn't follow the requirement, which is MenuVersion/TargetVersion should be 1.2+.  It causes WFC is
        // not able to launch the MMC correctly. we need to correct the version format to  1.2
        private string CorrectVersionFormat(string Version,CultureInfo culinfo)
        {
            // Cuts the string at its second dot, then parses it and reformats it with the current
            // culture, which callers set to en-US. Example: "1.20.5" becomes "1.20", then 1.2,
            // then "1.2". A string with fewer than two dots is returned unchanged. If the cut
            // prefix does not parse, FormatException escapes to the caller.
            int nIndex1= Version.IndexOf('.');
            int nIndex2 = 0;
            string OutputVer = Version;
            if(nIndex1 != -1)
            {
                nIndex2 = Version.IndexOf('.',nIndex1+1);
                if(nIndex2 != -1)
                {
                    OutputVer = string.Format("{0}",double.Parse(Version.Substring(0,nIndex2),culinfo.NumberFormat));
                }
            }
            return OutputVer;
        }

        private ProductProfile[] RemoveDuplicateProductProfile(ProductProfile[] pps)
        {   
            // The key has the same shape as Contain's, but it is built from the raw strings with a
            // case-sensitive table. "1.2" and "1.20" therefore survive as two inputs even though
            // both resolve to the same cached entry.
            string checkKey = "";
            Hashtable chkDupHashtable = new Hashtable();
            ProductProfile[] returnPPS = null;
            
            foreach(ProductProfile item in pps)
            {
                checkKey = item.Type+item.Category+item.Language+item.MenuVersion+item.TargetVersion;
                // The first occurrence of each key is kept. The returned order is Hashtable order,
                // not input order.
                if(!chkDupHashtable.ContainsKey(checkKey))
                {
                    chkDupHashtable.Add(checkKey,item);
                }
            }
            
            returnPPS = new ProductProfile[chkDupHashtable.Count];
            chkDupHashtable.Values.CopyTo(returnPPS,0);
            return returnPPS;
        }
		/// <summary>
		/// Rewrites the caller's profile in place and returns the cached match, or null. Lookup
		/// tries the given language first, then the ID-mapped language if a mapper is set, then
		/// g_Language. Example: type T, category C, language L1, menu "1.20" and target "2.0"
		/// normalize to "1.2" and "2", so the first key is "TCL11.22". With no table built, it
		/// returns null and languageVersion stays the caller's language.
		/// </summary>
		public ProductProfile Contain(ProductProfile profile, ref string languageVersion){
            ProductProfile returnProductProfile=null;
            languageVersion = profile.Language;
			if(ProductHashtable!=null){
			
                CultureInfo oCI = Thread.CurrentThread.CurrentCulture;
                // Parsing and formatting run under en-US, so the keys match those built by
                // ConstructAllProductProfile.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                try
                {
					log.DebugFormat("original MenuVersion={0}, original TargetVersion={1} ", profile.MenuVersion, profile.TargetVersion);
					// double.ToString() uses the en-US culture just set, so "1.20" becomes "1.2".
					profile.MenuVersion = double.Parse(profile.MenuVersion, Thread.CurrentThread.CurrentCulture.NumberFormat).ToString();
					profile.TargetVersion = double.Parse(profile.TargetVersion, Thread.CurrentThread.CurrentCulture.NumberFormat).ToString();
					log.DebugFormat("double MenuVersion={0}, double TargetVersion={1}", profile.MenuVersion, profile.TargetVersion);
				}
				catch (FormatException)
				{
					// Handles versions with extra dots the same way loading does, e.g. "1.2.3"
					// becomes "1.2".
					profile.MenuVersion = CorrectVersionFormat(profile.MenuVersion, Thread.CurrentThread.CurrentCulture);
					profile.TargetVersion = CorrectVersionFormat(profile.TargetVersion, Thread.CurrentThread.CurrentCulture);
					log.ErrorFormat("format MenuVersion={0}, format TargetVersion={1}", profile.MenuVersion, profile.TargetVersion);
				}

                string key=profile.Type+profile.Category+profile.Language+profile.MenuVersion+profile.TargetVersion;
                log.DebugFormat("1st input key "+key);
				// The Hashtable indexer returns null for a missing key.
				if (ProductHashtable[key]==null){
					string strLangCode=String.Empty;
					if (idMappingWrapper!=null){
						// The mapping result replaces the caller's language, and the retry key
						// uses it.
						strLangCode=idMappingWrapper.GetStringIDbyNameFromIDMappingTable(profile.Language, ProductProfileXmlWrapper.PRODUCT_TYPE_TVCS, "DefaultProductLanguage");
						profile.Language = strLangCode;
						languageVersion = profile.Language;
					}
					key=profile.Type+profile.Category+profile.Language+profile.MenuVersion+profile.TargetVersion;
                    log.DebugFormat("2nd input key "+key);
				}
				if (ProductHashtable[key]==null){
					// The caller's Language is left unchanged here; only the key and
					// languageVersion use the system language.
					key=profile.Type+profile.Category+ProductProfileXmlWrapper.g_Language+profile.MenuVersion+profile.TargetVersion;
                    languageVersion = ProductProfileXmlWrapper.g_Language;
                    log.DebugFormat("3rd input key "+key);
				}
                log.DebugFormat("final key "+key);
                if(ProductHashtable[key]!=null){
                    returnProductProfile=(ProductProfile)ProductHashtable[key];
                }
                // Puts back the culture saved before parsing.
                Thread.CurrentThread.CurrentCulture = oCI;
            }
            log.DebugFormat("languageVersion=({0})", languageVersion);
            return returnProductProfile;
		}
    }
}
