/*
 * Stores report templates as XML files under a template directory and keeps a row per template in
 * tb_ReportCustomTemplate that holds the template's name, its file location relative to that
 * directory, its creator and its modifier. One SqlConnection and one SqlCommand are built in the
 * constructor and shared by the methods. Most methods open that connection, replace the command
 * text and parameters, and close the connection in a finally block, so calls on one instance must
 * not overlap. Saving writes the XML file first and then inserts or updates the row. Copy, import
 * and export also duplicate or serialize the ad hoc saved queries that non-static-text content
 * units point to through CustomViewID.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using log4net;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    public class TemplateWrapper 
    {
        private static readonly ILog m_logger = 
            LogManager.GetLogger(typeof(TemplateWrapper));

        private SqlConnection m_Conn;
        private SqlCommand m_Scmd;
        private string m_Msg = string.Empty;
        /// <summary>
        /// Absolute template directory. Every location stored in the database is relative to it and
        /// is prefixed with it before any file access.
        /// </summary>
        private string strPhPath;
        /// <summary>
        /// Subfolder prefix for new files. It becomes part of the relative location stored in the
        /// row, for example Custom/ followed by the new id and .xml.
        /// </summary>
        private string strTmpPath;
        /// <summary>
        /// Kept so that import can pass the same connection source to the ad hoc query helpers and
        /// to the custom view cleanup.
        /// </summary>
        private IConnectionString m_ConnStr;

        /// <summary>
        /// Builds the shared connection from the supplied connection string and binds the shared
        /// command to it, but does not open it. Then it resolves the template folders.
        /// </summary>
        public TemplateWrapper(IConnectionString ConnString)
        {
            this.m_ConnStr = ConnString;
            this.m_Conn = new SqlConnection();
            this.m_Conn.ConnectionString = this.m_ConnStr.GetConnectionString();

            this.m_Scmd = new SqlCommand();
            this.m_Scmd.Connection = this.m_Conn;

            GetStoredFolder();
        }

        /// <summary>
        /// Public, so calling it again re-reads the template directory. It also resets the relative
        /// prefix to Custom/.
        /// </summary>
        public void GetStoredFolder()
        {
            strTmpPath = "Custom/";
            strPhPath = ReportUtility.GetTemplateDirectory();
        }

        public SqlConnection Connection
        {
            // Replacing the connection does not rebind m_Scmd. The command keeps its old
            // connection unless Command is also replaced.
            set { this.m_Conn = value; }
            get { return this.m_Conn; }
        }

        public string ConnectionString
        {
            // Changes the string on the connection object the command is already bound to, so
            // later opens use the new database.
            set { this.m_Conn.ConnectionString = value; }
            get { return this.m_Conn.ConnectionString; }
        }

        public string SqlCommandText
        {
            set { this.m_Scmd.CommandText = value; }
            get { return this.m_Scmd.CommandText; }
        }

        public SqlCommand Command
        {
            // A replacement command must have its Connection set, because the methods open m_Conn
            // but execute m_Scmd.
            set { this.m_Scmd = value; }
            get { return this.m_Scmd; }

        }

        /// <summary>
        /// Loads one template by id. The template body is parsed from its XML file, and only the
        /// location, creator and modifier come from the row. With SELECT *, ordinal 3 is read as
        /// the relative location, 4 as the creator and 5 as the modifier, so the table's column
        /// order matters. If no row exists, a blank Template is returned. Any failure is rethrown
        /// with the id and the original as inner exception.
        /// </summary>
        public Template GetTemplate(string tempid)
        {
            Template aTemp = new Template();
            try
            {
                m_Scmd.CommandText = 
                    "SELECT * FROM tb_ReportCustomTemplate Where RPT_TemplateID = @tmpId";
                m_Scmd.Parameters.Clear();
                // Char of length 36 fits a hyphenated GUID string.
                m_Scmd.Parameters.Add("@tmpId", SqlDbType.Char, 36).Value = tempid;
                m_Conn.Open();
                SqlDataReader aReader = m_Scmd.ExecuteReader();
                if (aReader.Read() && aReader.HasRows)
                {
                    // Get LocationStr
                    string locationStr = string.Empty;
                    // DBNull.ToString() gives an empty string, so null columns are skipped before
                    // GetString, which would throw on DBNull.
                    if (aReader[3].ToString() != string.Empty)
                        locationStr = aReader.GetString(3);

                    if (locationStr.Length > 0)
                    {
                        // The file is parsed from the full path, while FileLocation keeps the
                        // relative form that DeleteTemplate later prefixes again.
                        TemplateQuery aTQ = new TemplateQuery(strPhPath + locationStr);
                        aTemp = aTQ.GetTemplateObject();
                        aTemp.FileLocation = locationStr;
                    }

                    // Applied after the file is parsed, so the database values are the ones on the
                    // returned Template.
                    if (aReader[4].ToString() != string.Empty)
                        aTemp.Creator = aReader.GetString(4);
                    if (aReader[5].ToString() != string.Empty)
                        aTemp.Modifier = aReader.GetString(5);
                }
            }
            catch (Exception e)
            {
                throw new Exception(
            string.Format("Cannot get template instance, ID={0}", tempid),
                    e);
            }
            finally
            {
                m_Conn.Close();
            }
            return aTemp;
        }

        public bool SaveNewTemplate(ref Template aTemplate, string creator)
        {
            // ResetUnitPriority runs before XmlDoc is read, so the serialized XML reflects it.
            aTemplate.ResetUnitPriority();
            XmlDocument template = new XmlDocument();
            template.LoadXml(aTemplate.XmlDoc);
            return SaveNewTemplate(template, aTemplate.Title, aTemplate.Description, creator);
        }

        /// <summary>
        /// Creates a new uppercase GUID id and writes the XML to the template directory at
        /// Custom/&lt;id&gt;.xml. It then inserts the row through sp_RPT_InsertCustomTemplate. If
        /// the insert raises a SqlException, the just-written file is deleted and a
        /// ReportTemplateException is thrown; a different message is used when the delete itself
        /// fails. The method returns true only when more than zero rows are reported.
        /// </summary>
        public bool SaveNewTemplate(XmlDocument template, string name, string description, string creator)
        {
            int rows = 0;
            string templateId = Guid.NewGuid().ToString().ToUpper();
            string locationPath = strTmpPath + templateId + ".xml";
            // The file is written before the connection is opened, so a failure here leaves the
            // database untouched and propagates as is.
            template.Save(strPhPath + locationPath);
            
            try
            {
                m_Conn.Open();
                m_Scmd.Parameters.Clear();
                m_Scmd.CommandText =
                    @"exec sp_RPT_InsertCustomTemplate @tmpId, @name , @description, @location, @creator ";
                m_Scmd.Parameters.Add("@tmpId", SqlDbType.VarChar, 36).Value = templateId;
                m_Scmd.Parameters.Add("@name", SqlDbType.NVarChar, 256).Value = name;
                m_Scmd.Parameters.Add("@description", SqlDbType.NVarChar, 256).Value = description; 
                m_Scmd.Parameters.Add("@location", SqlDbType.NVarChar, 256).Value = locationPath;
                m_Scmd.Parameters.Add("@creator", SqlDbType.NVarChar, 256).Value = creator;
                rows = m_Scmd.ExecuteNonQuery();
            }
            catch (SqlException e1)
            {
                // Roll back here
                try
                {
                    // Undoes the file write so that no orphan file is left for a row that was
                    // never inserted.
                    if (File.Exists(strPhPath + locationPath))
                        File.Delete(strPhPath + locationPath);
                }
                catch (IOException e2)
                {
                    throw new ReportTemplateException(
                        "{Insert new template, DB operation failed but cannot delete existing file.}" + e2.Message);
                }

                throw new ReportTemplateException(
                    "{Insert new template, DB operation failed. }" + e1.Message);
            }
            finally
            {
                if (m_Conn != null)
                    m_Conn.Close();
            }

            if (rows > 0) return true;
            else return false;
        }

        public bool UpdateTemplate(ref Template aTemplate, string templateId, string creator)
        {
            // Same preparation as SaveNewTemplate. The creator argument is passed on as the
            // modifier.
            aTemplate.ResetUnitPriority();
            XmlDocument template = new XmlDocument();
            template.LoadXml(aTemplate.XmlDoc);
            return UpdateTemplate(template, aTemplate.Title, aTemplate.Description, templateId, creator);
        }

        /// <summary>
        /// Finds the stored location of an existing template. If there is no row or the location is
        /// empty, nothing is written and false is returned. Otherwise the file is overwritten at
        /// the same path, keeping the id and location, and the row is updated through
        /// sp_RPT_UpdatetCustomTemplate. Parameters are added in a different order than in the
        /// text, which is fine because SqlClient binds them by name.
        /// </summary>
        public bool UpdateTemplate(XmlDocument template, string name, string description, string templateId, string modifier)
        {
            string locationPath = "";
            int rows = 0;
            try
            {
                // Get file location first
                m_Scmd.Parameters.Clear();
                m_Scmd.CommandText =
                    "Select RPT_TemplateLocation from tb_ReportCustomTemplate  Where RPT_TemplateID = @tmpId ";
                m_Scmd.Parameters.Add("@tmpId", SqlDbType.VarChar, 36).Value = templateId;
                m_Conn.Open();
                SqlDataReader aReader = m_Scmd.ExecuteReader();
                if (aReader.HasRows && aReader.Read())
                    locationPath = aReader[0].ToString();
                // The reader must be closed before the same connection runs another command.
                // Without multiple active result sets, an open reader makes the next execute
                // throw.
                aReader.Close();

                if (locationPath != null && locationPath.Length > 0)
                {
                    locationPath = strPhPath + locationPath;
                    template.Save(locationPath);	// OverWrite the file
                    // Update DB
                    m_Scmd.Parameters.Clear();
                    m_Scmd.CommandText =
                        "exec sp_RPT_UpdatetCustomTemplate @tmpId, @name, @description, @modifier";
                    m_Scmd.Parameters.Add("@name", SqlDbType.NVarChar, 256).Value = name;
                    m_Scmd.Parameters.Add("@description", SqlDbType.NVarChar, 256).Value = description;
                    m_Scmd.Parameters.Add("@tmpId", SqlDbType.VarChar, 36).Value = templateId;
                    m_Scmd.Parameters.Add("@modifier", SqlDbType.VarChar, 36).Value = modifier;
                    rows = m_Scmd.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                // We have modified the xml file so we cannot restore the file if DB update fails
                throw new ReportUtilityException("{Update template DB record}: " + e.Message);
            }
            catch (XmlException xe)
            {
                // Raised when saving the XML file fails.
                throw new ReportUtilityException("{Update template, writing XML}: " + xe.Message);
            }
            finally
            {
                m_Conn.Close();
            }
            if (rows > 0)
                return true;

            return false;
        }

        /// <summary>
        /// Import a template from an import file, check()
        /// </summary>
        public bool ImportTemplate(string userGuid, string username, Stream FileContent)
        {
            // Each child of the root element wraps one template, as ExportReportTemplate writes
            // _1, _2 and so on. For every non-static-text unit, a saved query is rebuilt from the
            // tb_CustomViews and tb_CustomCriteria elements, created for userGuid, and linked to
            // the unit. The template then gets a fresh name and is saved as username. It returns
            // false at the first failure, and templates already saved in the loop stay saved. Any
            // exception is logged and yields false.
            XmlDocument importDoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the uploaded file are not
            // fetched.
            importDoc.XmlResolver = null;
            importDoc.Load(FileContent);
            XmlNodeList tmplateList = importDoc.FirstChild.ChildNodes;

            try
            {
                foreach (XmlNode tmp in tmplateList)
                {
                    Template aTemp = new Template();
                    ContentUnit aUnit = new ContentUnit();

                    // The wrapper's InnerXml is the complete Template document as embedded by the
                    // export.
                    StringReader sb = new StringReader(tmp.InnerXml);
                    TemplateQuery aTmpQuery = new TemplateQuery(sb);
                    aTemp = aTmpQuery.GetTemplateObject();

                    // This path is relative to the wrapper node. The i-th node here is matched to
                    // unit i+1 in the parsed Template.
                    XmlNodeList contents = 
                        tmp.SelectNodes("Template/Contents/ContentUnit");

                    int i = 0;
                    foreach (XmlNode unit in contents)
                    {
                        // Units are numbered from 1, so the first ContentUnit node (i = 0) maps to
                        // GetUnitAt(1).
                        aUnit = aTemp.GetUnitAt(i + 1);

                        // Save new custom views if any
                        if (aUnit.MyType != ContentType.StaticText)
                        {
                            // On upgrading manager, import may be failed
                            QueryDocWrapper aQuery = new QueryDocWrapper();
                            XmlNode nViews = unit.SelectSingleNode("tb_CustomViews");
                            XmlElement eViews = nViews as XmlElement;
                            aQuery.ViewID = eViews.GetAttribute("CV_BasedViewID");
                            aQuery.Name = eViews.GetAttribute("CV_Name");
                            // Enum.Parse throws on an unknown view type name. The outer catch
                            // turns that into a false return.
                            aQuery.ViewType = (ViewType)Enum.Parse(
                                typeof(ViewType),
                                eViews.GetAttribute("CV_ViewType"));
                            // The value is written by bool.ToString on export, as True or False. A
                            // missing attribute gives an empty string, which Convert.ToBoolean
                            // rejects with an exception.
                            aQuery.OnlyCALLEDORSelected = Convert.ToBoolean(eViews.GetAttribute("CV_CALLEDOROnly"));
                            // Guid is cleared and UserGuid set to the importer before the query is
                            // created. The id returned by CreateSavedQueryDoc replaces the unit's
                            // CustomViewID.
                            aQuery.Guid = string.Empty;
                            aQuery.UserGuid = userGuid;

                            XmlNodeList nCriterions =
                                unit.SelectNodes("tb_CustomCriteria");

                            foreach (XmlNode n in nCriterions)
                            {
                                Criterion aCri = new Criterion();
                                XmlElement eCri = n as XmlElement;
                                // Each criterion keeps the CC_ID value from the import file.
                                aCri.Guid = eCri.GetAttribute("CC_ID");
                                aCri.FieldId = eCri.GetAttribute("CC_FieldID");
                                aCri.OperatorID = eCri.GetAttribute("CC_OperatorID");
                                aCri.__Value = eCri.GetAttribute("CC_Value");
                                aCri.FieldType = eCri.GetAttribute("CC_ValueType");
                                aCri.CriterionType = eCri.GetAttribute("CC_Type");
                                aCri.MatchCondition = eCri.GetAttribute("CC_MatchCondition");

                                aQuery.AddCriterion(aCri);
                            }
                            aUnit.CustomViewID = AdHocQuery.AdHocQuery.CreateSavedQueryDoc(aQuery, ResourceACLType.AdHocQueryCustomProfile, m_ConnStr);
                            aUnit.CreatorGuid = userGuid;

                            // Writes the modified unit back, so the new CustomViewID ends up in
                            // aTemp.XmlDoc.
                            aTemp.SetUnitAt(i + 1, aUnit);
                        } // end if

                        i++;
                    } // End foreach
                    // UploadTemplate is passed only as the id shown in GetNewTemplateName's log
                    // message.
                    string newName = GetNewTemplateName("UploadTemplate", aTemp.Title);

                    aTemp.Title = newName;
                    // An empty title is GetNewTemplateName's signal that the name lookup failed.
                    if (aTemp.Title == string.Empty)
                    {
                        //log error
                        m_logger.Debug(
                            string.Format(
                            "Error on ImportTemplate ID, Cannot retrive new name."));
                        return false;
                    }

                    XmlDocument tempDoc = new XmlDocument();
                    tempDoc.LoadXml(aTemp.XmlDoc);
                    bool rtn = 
                        SaveNewTemplate(tempDoc, aTemp.Title, aTemp.Description, username);
                    if (rtn == false)
                    {
                        m_logger.Debug(
                            string.Format(
                            "Error on ImportTemplate ID, Cannot save new Templates."));
                        // Remove saved custom views
                        RemoveCustomViews(userGuid, aTemp, m_ConnStr);
                        return false;
                    }
                } // end foreach
            }
            catch (Exception e)
            {
                m_logger.Error(
                    string.Format(
                    "Cannot Import template , ID:{0}", e.Message));
                return false;
            }
            finally
            {
                m_Conn.Close();
            }
            return true;
        }

        /// <summary>
        /// This function saves the template to a temp location for downloads
        /// </summary>
        public string ExportReportTemplate(string userGuid, string[] templateIdList, IConnectionString m_ConnStrReader)
        {
            // Fixed output path under the template directory, so every export overwrites the same
            // file.
            string templatefile = strPhPath + strTmpPath + "ExportedTemplate.xml";
             XmlDocument aXmlDoc = new XmlDocument();
             XmlElement aXmlEle = aXmlDoc.CreateElement("Export");
             
             // The Language value is read from the local machine registry. A missing value falls
             // back to the empty default.
             string strLanguage = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\AlmeZo\TVCS", "Language", "");
             aXmlEle.SetAttribute("Language", strLanguage);		//Add Management Console UI Language
             aXmlDoc.AppendChild(aXmlEle);	//this is root

            //make sure temporary templates are removed.
            FileInfo tFile = new FileInfo(templatefile);
            // Removing the previous export means a run that fails before Save leaves no stale file
            // at the returned path.
            if (tFile.Exists)
            {
                File.Delete(templatefile);
            }

            try
            {
                // Each entry becomes a wrapper element numbered from its array index. For example,
                // j = 0 becomes _1, and skipped selectall entries leave gaps in the numbering. On
                // any error the problem is logged and the path is still returned.
                for (int j = 0; j < templateIdList.Length; j++)
                {
                    if (templateIdList[j] != "selectall")
                    {
                        // Only the first ;-separated field is used as the template id. For
                        // example, an entry of id;x yields id.
                        string[] strIdList = templateIdList[j].Split(';');

                        Template aTemp = this.GetTemplate(strIdList[0]);

                        XmlDocument tempDoc = new XmlDocument();
                        tempDoc.LoadXml(aTemp.XmlDoc);
                        XmlNodeList contentUnitList = 
                            tempDoc.SelectNodes("Template/Contents/ContentUnit");

                        // Unit i+1 of the Template is paired with the i-th ContentUnit node of the
                        // re-parsed XML. When there are fewer nodes than UnitCount, the missing
                        // ones come back as null and are skipped.
                        for (int i = 0; i < aTemp.UnitCount; i++)
                        {
                            ContentUnit aUnit = aTemp.GetUnitAt(i + 1);
                            if (aUnit.MyType != ContentType.StaticText)
                            {
                                // On upgrading manager, import may be failed
                                QueryDocWrapper aQuery = AdHocQuery.AdHocQuery.LoadUntranslatedSavedQueryDoc(userGuid,  aUnit.CustomViewID, m_ConnStrReader);

                                XmlNode unit = contentUnitList[i];
                                if (unit != null)
                                {
                                    // The elements are created by tempDoc because a node can only
                                    // be appended into the document that created it.
                                    XmlElement eViews = tempDoc.CreateElement("tb_CustomViews");
                                    eViews.SetAttribute("CV_ID", aQuery.Guid);
                                    eViews.SetAttribute("CV_UserGuid", aQuery.UserGuid);
                                    eViews.SetAttribute("CV_BasedViewID", aQuery.ViewID);
                                    eViews.SetAttribute("CV_Name", aQuery.Name);
                                    eViews.SetAttribute("CV_ViewType", aQuery.ViewType.ToString());
                                    eViews.SetAttribute("CV_CALLEDOROnly", aQuery.OnlyCALLEDORSelected.ToString());

                                    unit.AppendChild(eViews);

                                    // Each criterion of the saved query becomes one
                                    // tb_CustomCriteria sibling of tb_CustomViews. ImportTemplate
                                    // reads both back by these names.
                                    foreach (Criterion aCri in aQuery.WhereClause)
                                    {
                                        XmlElement eCri = tempDoc.CreateElement("tb_CustomCriteria");
                                        eCri.SetAttribute("CC_ID", aCri.Guid);
                                        eCri.SetAttribute("CC_CustomViewID", aQuery.Guid);
                                        eCri.SetAttribute("CC_FieldID", aCri.FieldId);
                                        eCri.SetAttribute("CC_OperatorID", aCri.OperatorID);
                                        eCri.SetAttribute("CC_Value", aCri.__Value);
                                        eCri.SetAttribute("CC_ValueType", aCri.FieldType);
                                        eCri.SetAttribute("CC_Type", aCri.CriterionType);
                                        eCri.SetAttribute("CC_MatchCondition", aCri.MatchCondition);

                                        unit.AppendChild(eCri);
                                    }
                                } // if (unit != null)
                            } // End if
                        } // End for

                        // The _ prefix is needed because XML element names cannot start with a
                        // digit.
                        XmlNode rootNode = aXmlDoc.CreateNode(XmlNodeType.Element, "_" + (j + 1).ToString(), "");
                        rootNode.InnerXml = tempDoc.InnerXml;
                        aXmlDoc.FirstChild.AppendChild(rootNode);
                    }
                } // End for

                aXmlDoc.Save(templatefile);
            }
            catch (Exception e)
            {
                //log error
                m_logger.Error(
                    string.Format(
                    "Error on Export Template , ID:{0}", e.Message));
            }
            finally
            {
                m_Conn.Close();
            }
            return templatefile;
        }

        /// <summary>
        /// Duplicates a template for userGuid. Each non-static-text unit gets a new copy of its
        /// saved query, then the template gets a free name and is saved as a new template owned by
        /// username. Failures while copying the queries propagate unwrapped, because that loop sits
        /// outside the try. Naming or saving failures are rethrown wrapped with the id.
        /// newTemplateName is empty when no name could be found.
        /// </summary>
        public bool CopyTemplate(string userGuid, string username, string templateId, IConnectionString m_ConnStrReader, out string newTemplateName)
        {
            newTemplateName = string.Empty;

            Template aTemp1 = this.GetTemplate(templateId);
            for (int i = 0; i < aTemp1.UnitCount; i++)
            {
                ContentUnit aUnit = aTemp1.GetUnitAt(i + 1);
                if (aUnit.MyType != ContentType.StaticText)
                {
                    // On upgrading manager, import may be failed
                    QueryDocWrapper aQuery = AdHocQuery.AdHocQuery.LoadUntranslatedSavedQueryDoc(userGuid, aUnit.CustomViewID, m_ConnStrReader);

                    // Clearing Guid and setting UserGuid before CreateSavedQueryDoc gives the
                    // copied unit its own saved query, whose returned id replaces CustomViewID.
                    aQuery.Guid = string.Empty;
                    aQuery.UserGuid = userGuid;
                    aUnit.CustomViewID = AdHocQuery.AdHocQuery.CreateSavedQueryDoc(aQuery, ResourceACLType.AdHocQueryCustomProfile, m_ConnStrReader);
                    aUnit.CreatorGuid = userGuid;

                    aTemp1.SetUnitAt(i+1, aUnit);
                } // End if
            }

        try
            {
                // templateId is used only in GetNewTemplateName's log message.
                newTemplateName = GetNewTemplateName(templateId, aTemp1.Title);
                aTemp1.Title = newTemplateName;
                if (aTemp1.Title == string.Empty)
                {
                    //log error
                    m_logger.Debug(
                        string.Format(
                        "Error on ConyTemplate ID={0}, Cannot tetrive new name", templateId));
                    return false;
                }
                XmlDocument tempDoc = new XmlDocument();
                tempDoc.LoadXml(aTemp1.XmlDoc);
                bool rtn =
                    SaveNewTemplate(tempDoc, aTemp1.Title, aTemp1.Description, username);
                if (rtn)
                    return true;
                else
                {
                    // Remove saved custom views
                    RemoveCustomViews(userGuid, aTemp1, m_ConnStrReader);
                    return false;
                }
                    
            }
            catch (Exception e)
            {
                throw new Exception(
                    string.Format("Cannot copy template, ID={0}"
                    , templateId), e);
            }

            finally
            {
                m_Conn.Close();
            }
        }

        /// <summary>
        /// Deletes the custom view referenced by each non-static-text unit of the template. It is
        /// used after a failed save and when a template is deleted.
        /// </summary>
        private void RemoveCustomViews(string userGuid, Template aTemp, IConnectionString m_ConnStrReader)
        {
            for (int i = 0; i < aTemp.UnitCount; i++)
            {
                ContentUnit aUnit = aTemp.GetUnitAt(i + 1);
                if (aUnit.MyType != ContentType.StaticText)
                {
                    m_logger.Debug(
                        string.Format(
                        "Remove unused custome view ID = {0}"
                        , aUnit.CustomViewID));
                    CustomViewTable.DeleteCustomViewByGuid(userGuid, aUnit.CustomViewID, ResourceACLType.AdHocQueryCustomProfile, m_ConnStrReader);
                }
            }
        }

        /// <summary>
        /// Return empty string when failed
        /// </summary>
        private string GetNewTemplateName(string templateId, string oldname)
        {
            string newname = string.Empty;
            try
            {
                m_Conn.Open();
                int count = 0;
                while (true)
                {
                    if (count == 0)
                        newname = string.Format(UtilityRes.CopyOf1, oldname);
                    else
                        newname =  string.Format(UtilityRes.CopyOf2, count.ToString(), oldname);

                    m_Scmd.Parameters.Clear();
                    m_Scmd.CommandText = 
                      " Select count(*) from tb_ReportCustomTemplate Where RPT_TemplateName=@name";
                    m_Scmd.Parameters.AddWithValue("@name", newname);

                    SqlDataReader aReader = m_Scmd.ExecuteReader();
                    int c = 0;
                    // COUNT(*) returns exactly one row, so each pass reads and closes the reader
                    // before the command runs again.
                    if (aReader.HasRows && aReader.Read())
                    {
                        c = aReader.GetInt32(0);
                        aReader.Close();
                    }
                    if (c == 0)
                        break;

                    count ++;
                }
            }
            catch (SqlException e)
            {
                m_logger.Error(
                    string.Format(
                    "Error on annot get new template name ID={0}", templateId), e);
                return string.Empty;
            }
            finally
            {
                m_Conn.Close();
            }
            return newname;
        }

        /// <summary>
        /// Deletes a template. tempName receives its title, the row is removed, and then its custom
        /// views and XML file are removed. Only SqlException and DirectoryNotFoundException are
        /// rewrapped as ReportUtilityException. It returns true when the delete affected at least
        /// one row.
        /// </summary>
        public bool DeleteTemplate(string userGuid, string templateId, IConnectionString m_ConnStrReader, out string tempName)
        {
            int rows = 0;
            try
            {
                tempName = string.Empty;
                // GetTemplate must run before m_Conn.Open because it opens and closes the shared
                // connection itself. Opening an already open connection throws
                // InvalidOperationException.
                Template tempTemplate = this.GetTemplate(templateId);
                tempName = tempTemplate.Title;

                m_Conn.Open();
                StringBuilder delSql = new StringBuilder();
                delSql.Append("Delete from tb_ReportCustomTemplate ");
                delSql.Append(" Where RPT_TemplateID = @tmpId ");

                // A separate command leaves m_Scmd's text and parameters untouched.
                SqlCommand delCmd = new SqlCommand(delSql.ToString(), m_Conn);
                delCmd.Parameters.Add("@tmpId", SqlDbType.VarChar, 36).Value = templateId;
                rows = delCmd.ExecuteNonQuery();

                try
                {

                    // This runs after the row delete, so if view or file removal fails, the row is
                    // already gone.
                    RemoveCustomViews(userGuid, tempTemplate, m_ConnStrReader);
                    // Template location
                    m_logger.Debug(
                                        string.Format(
                                        "Delete Template ID={0} file at {1}", templateId, strPhPath + tempTemplate.FileLocation)
                                        );
                    // The file is deleted only when a location was loaded, and the relative
                    // location is prefixed with the template directory.
                    if (tempTemplate.FileLocation.Length>0)
                        File.Delete(strPhPath + tempTemplate.FileLocation);
                }
                catch(DirectoryNotFoundException e)
                {
                    throw new ReportUtilityException(
                        string.Format(
                        "Error!! Cannot delete Template ID={0} file at {1}. "
                        , templateId, strPhPath + tempTemplate.FileLocation) + e.Message);
                }
            }
            catch (SqlException e)
            {
                throw new ReportUtilityException(
                    string.Format(
                    "Error!! Cannot delete template ID={0} record in DB. ", templateId) + e.Message);
            }
            finally
            {
                m_Conn.Close();
            }

            if (rows > 0) return true;
            else return false;
        }

        /// <summary>
        /// A null encoding makes XmlTextWriter write UTF-8. The caller owns the writer and must
        /// close it to flush the file.
        /// </summary>
        public XmlWriter myXmlWriter(string filename)
        {
            XmlTextWriter aWriter = new XmlTextWriter(filename, null);
            aWriter.Formatting = Formatting.Indented;
            return aWriter;
        }

        /// <summary>
        /// Fills xDoc with a TemplateSet version 5.0 element holding a Template element per row,
        /// sorted by name. The name is passed through ReviseXMLInput before being placed in the
        /// attribute, while the ID is inserted as is. On a SQL or XML error, xDoc is loaded with an
        /// empty TemplateSet instead.
        /// </summary>
        public void GenCustomTemplateList(ref XmlDocument xDoc)
        {
            try
            {
                m_Conn.Open();
                m_Scmd.CommandText =
                    "Select RPT_TemplateID, RPT_TemplateName"
                    + " from tb_ReportCustomTemplate"
                    + " order by RPT_TemplateName ASC ";

                SqlDataReader reader = m_Scmd.ExecuteReader();
                StringBuilder sbTemplates = new StringBuilder();
                sbTemplates.AppendLine("<TemplateSet version=\"5.0\">");
                while (reader.HasRows && reader.Read())
                {
                    sbTemplates.Append("<Template name=\"" + ReportUtility.ReviseXMLInput(reader.GetString(1)) +
                      "\" " );
                    sbTemplates.AppendLine(" ID=\"" + reader.GetString(0) + "\" />");
                }
                sbTemplates.Append("</TemplateSet>");
                // Any markup problem in the assembled string surfaces here as an XmlException,
                // which triggers the empty-set fallback below.
                xDoc.LoadXml(sbTemplates.ToString());
                
            }
            catch (SqlException e)
            {
                xDoc.LoadXml("<TemplateSet version=\"5.0\"></TemplateSet>");
                m_logger.Error("SQL error occurs!! Cannot get all custom of templates",
                    e);
            }
            catch (XmlException e2)
            {
                xDoc.LoadXml("<TemplateSet version=\"5.0\"></TemplateSet>");
                m_logger.Error("XML format error!! Cannot load list of custom templates",
                    e2);
            }
            finally
            {
                if (m_Conn!=null)
                    m_Conn.Close();
            }
        }

        /// <summary>
        /// Returns the ids of the templates mapped to a subscription as a comma-joined string. For
        /// example, rows A and B give A,B, and then TrimEnd removes the trailing comma to leave
        /// A,B. No rows, or an error (which is logged), gives an empty string. The open happens
        /// before the try, so a failure to connect propagates.
        /// </summary>
        public string GetCustomTemplateBySubscription(string subid)
        {
            m_Conn.Open();
            m_Scmd.Parameters.Clear();
            m_Scmd.CommandText = "select RPT_TemplateID from tb_ReportSubscriptionToTemplates  where RPT_SubscriptionID = @subid";
            m_Scmd.Parameters.Add("@subid", SqlDbType.Char, 36).Value = subid;
            string tmpList = "";
            try
            {
                DataTable dt = new DataTable();
                SqlDataAdapter da = new SqlDataAdapter(m_Scmd);
                da.Fill(dt);

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    tmpList = tmpList + dt.Rows[i][0].ToString() + ",";
                }
            }
            catch (Exception ex)
            {
                // Log error here
                m_logger.Error(
                    string.Format(
                    "Cannot get list of templates, subscription ID={0}",
                    subid),
                    ex);
            }
            finally
            {
                // Closed only if open, because the connection may never have opened.
                if (m_Conn.State == ConnectionState.Open)
                    m_Conn.Close();
            }

            return tmpList.TrimEnd(',');
        }

        /// <summary>
        /// Replaces all template mappings of a subscription inside one transaction. The existing
        /// mappings are deleted, and then one row is inserted per comma-separated id. An empty
        /// tmpids still yields one empty id, because Split returns one element. It returns false
        /// only when the summed ExecuteNonQuery results are negative. Any failure is rethrown
        /// wrapped with the subscription id.
        /// </summary>
        public bool UpdateTemplateMap(string subid, string tmpids)
        {
            int r = 0;
            try
            {
                m_Conn.Open();
                m_Scmd.Parameters.Clear();
                m_Scmd.Parameters.Clear();
                //Use SQL transaction
                SqlTransaction aTran = m_Conn.BeginTransaction();
                // The command must be enlisted, because SqlCommand throws when its connection has
                // a pending local transaction the command does not carry.
                m_Scmd.Transaction = aTran;
                m_Scmd.CommandText = "exec sp_RPT_DeleteMappingBySub @subid";
                m_Scmd.Parameters.Add("@subid", SqlDbType.Char, 36).Value = subid;

                r = m_Scmd.ExecuteNonQuery();

                // The text is set once for all inserts. Only the parameters are rebuilt on each
                // pass.
                m_Scmd.CommandText = "exec sp_RPT_InsertSubTmpMapping @subid, @tmpid";
                string[] tmpidlist = tmpids.Split(',');
                for (int i = 0; i < tmpidlist.Length; i++)
                {
                    m_Scmd.Parameters.Clear();
                    m_Scmd.Parameters.Add("@subid", SqlDbType.Char, 36).Value = subid;
                    m_Scmd.Parameters.Add("@tmpid", SqlDbType.Char, 36).Value = tmpidlist[i];
                    r = r + m_Scmd.ExecuteNonQuery();
                }
                aTran.Commit();

            }
            catch (Exception ex)
            {
                throw new System.Exception(
                    string.Format(
                    "Cannot update mapping between template and subscription, subscription ID={0}",
                    subid),
                    ex);
                
            }
            finally
            {
                if (m_Conn.State == ConnectionState.Open)
                    m_Conn.Close();
            }
            // ExecuteNonQuery returns -1 when no row count is reported. For example, if the delete
            // and two inserts all return -1, r becomes -3 and the method returns false.
            if (r < 0)
                return false;

            return true;
        }
    } // end TemplateWrapper class
}
