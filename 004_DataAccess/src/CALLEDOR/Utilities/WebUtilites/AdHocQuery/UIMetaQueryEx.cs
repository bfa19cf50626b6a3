/*
 * Copies a named system view tree out of the UI metadata into its own XmlDocument and decorates it
 * for display. Each Category element gets a translated DisplayName, each View gets a DisplayName
 * and a Visible flag, and each logic field of a view whose select type is Optional or
 * DefaultSelected is appended as a Field child with its translated name. Both public overloads
 * fetch the tree through UIMetaQuery and hand the node iterator to a composer. The overload with a
 * category list also sets Visible to False on views whose ProductCategory shares no number with
 * that list. The UIMetaQuery and translator given at construction serve every call.
 */
using System;
using System.Collections.Generic;
using AlmeZo.CALLEDOR.Utilities.Configuration;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using System.Xml.XPath;
using log4net;
using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// This extended version provide more functions such as :
    /// 1. Return the translated XmlDocument object instead of string.
    /// 2. Filter the views by the given category list.
    /// </summary>
    public class UIMetaQueryEx
    {
        /// <summary>
        /// a static logger
        /// </summary>
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(UIMetaQueryEx));

        /// <summary>
        /// UIMetaQuery
        /// </summary>
        private UIMetaQuery m_uiMeta;

        /// <summary>
        /// The translator object to return localized name
        /// </summary>
        private IResultTranslator m_translator;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="uiMeta">The source UIMeta</param>
        /// <param name="translator">The translator object which performs translation job.</param>
        public UIMetaQueryEx(UIMetaQuery uiMeta, IResultTranslator translator)
        {
            m_uiMeta = uiMeta;
            m_translator = translator;
        }

        /// <summary>
        /// Get system view tree source by view name
        /// </summary>
        /// <param name="name">The name of system view tree</param>
        /// <returns>Xml data</returns>
        public XmlDocument GetTranslatedSystemViewTreeByName(string name)
        {
            XPathNodeIterator nodeIt = null;

            nodeIt = m_uiMeta.GetSystemViewTreeSourceByName(name);

            // Every view in this result is marked visible, because no category list is applied.
            return ComposeXmlDomcument(nodeIt, false, null);
        }

        /// <summary>
        /// Get system view tree source by view name, it will insert Category and Views names to returned xml document.
        /// </summary>
        /// <param name="name">The name of system view tree</param>
        /// <returns>Xml data</returns>
        public XmlDocument GetTranslatedSystemViewTreeByName(string name, int[] categoryList)
        {
            XPathNodeIterator nodeIt = null;
            nodeIt = m_uiMeta.GetSystemViewTreeSourceByName(name);

            // A null categoryList makes checkCategory return false, so every View gets
            // Visible="False"; an empty array hides only views that declare a ProductCategory.
            return ComposeXmlDomcumentWithProductFilter(nodeIt, categoryList, null);
        }

        /// <summary>
        /// Each node of the iterator is loaded into a new XmlDocument, so only the document built
        /// from the last node is returned; a null or empty iterator gives null.
        /// </summary>
        private XmlDocument ComposeXmlDomcumentWithProductFilter(XPathNodeIterator nodeIt, int[] categoryList, IConnectionString connStrReadr)
        {
            XmlDocument resultDoc = null;

            if (nodeIt != null)
            {
                while (nodeIt.MoveNext())
                {
                    XPathNavigator nav = nodeIt.Current;
                    resultDoc = new XmlDocument();
                    // Loading from OuterXml makes a separate document, so the attributes and
                    // children added below change only the returned copy, not the source metadata.
                    resultDoc.LoadXml(nav.OuterXml);

                    XPathNavigator resultNav = resultDoc.CreateNavigator();
                    // The //Category path selects Category elements at any depth, so nested
                    // categories are translated as well.
                    XPathNodeIterator cates = resultNav.Select(resultNav.Compile("//Category"));
                    if (cates != null)
                    {
                        while (cates.MoveNext())
                        {
                            XPathNavigator cateNav = cates.Current;
                            string categoryId = cateNav.GetAttribute("CategoryID", "");
                            cateNav.CreateAttribute("", "DisplayName", "", m_translator.GetCategoryDisplayNameById(categoryId));
                        }
                    }

                    XPathNodeIterator views = resultNav.Select(resultNav.Compile("//View"));
                    if (views != null)
                    {
                        while (views.MoveNext())
                        {
                            XPathNavigator viewNav = views.Current;
                            string productCategory = viewNav.GetAttribute("ProductCategory", "");
                            // Example: ProductCategory "3,7" with categoryList {7, 9} is visible,
                            // because the entry "7" equals 7.ToString().
                            bool isVisible = checkCategory(productCategory, categoryList);

                            string viewId = viewNav.GetAttribute("ViewID", "");

                            viewNav.CreateAttribute("", "DisplayName", "", m_translator.GetViewDisplayNameById(viewId));
                            // bool.ToString writes "True" or "False", the same spelling the
                            // unfiltered composer uses.
                            viewNav.CreateAttribute("", "Visible", "", isVisible.ToString());

                            List<string> fields = new List<string>();
                            // The out parameter replaces the list created above, so the loop walks
                            // whatever GetLogicFieldIDsByViewID assigns.
                            m_uiMeta.GetLogicFieldIDsByViewID(viewId, out fields);
                            for (int i = 0; i < fields.Count; i++)
                            {
                                // Fields whose select type is Hidden or None (also named
                                // notSelected) get no Field child.
                                FieldSelectType type = (FieldSelectType)m_uiMeta.GetSelectType(viewId, fields[i]);
                                // AppendChild parses this string as an XML fragment and adds it as
                                // the last child of the View element.
                                if (type == FieldSelectType.Optional || type == FieldSelectType.DefaultSelected)
                                    viewNav.AppendChild("<Field FieldID=\"" + fields[i] + "\" DisplayName=\"" + m_translator.GetFieldDisplayNameById(fields[i]) + "\" />");
                            }
                        }
                    }
                }
            }

            return resultDoc;
        }

        /// <summary>
        /// Decides a view's visibility. A null list hides it, and an empty or null ProductCategory
        /// shows it. Otherwise it is shown only when a comma-separated entry exactly equals the
        /// string form of a listed number. Entries are not trimmed, so "3, 7" splits into "3" and "
        /// 7", and " 7" does not match 7.
        /// </summary>
        private bool checkCategory(string productCategory, int[] categoryList)
        {
            if (categoryList == null)
                return false;

            if (productCategory == null || productCategory == "")
                return true;

            string[] viewCategories = productCategory.Split(new char[] { ',' });
            for (int v = 0; v < viewCategories.Length; v++ )
            {
                for (int c = 0; c < categoryList.Length; c++)
                {
                    if (viewCategories[v] == categoryList[c].ToString())
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compose the translated xml document.
        /// </summary>
        /// <param name="nodeIt">The source XPathNodeIterator</param>
        /// <param name="connStrReadr">The connection string getter interface.</param>
        /// <returns>The built xml document which is translated.</returns>
        private XmlDocument ComposeXmlDomcument(XPathNodeIterator nodeIt, bool withCustomView, IConnectionString connStrReadr)
        {
            // As in the filtered composer, only the document built from the last node survives the
            // loop, and null is returned when there are no nodes.
            XmlDocument resultDoc = null;

            if (nodeIt != null)
            {
                while (nodeIt.MoveNext())
                {
                    XPathNavigator nav = nodeIt.Current;
                    resultDoc = new XmlDocument();
                    resultDoc.LoadXml(nav.OuterXml);

                    XPathNavigator resultNav = resultDoc.CreateNavigator();
                    XPathNodeIterator cates = resultNav.Select(resultNav.Compile("//Category"));
                    if(cates != null)
                    {
                        while(cates.MoveNext())
                        {
                            XPathNavigator cateNav = cates.Current;
                            string categoryId = cateNav.GetAttribute("CategoryID", "");
                            cateNav.CreateAttribute("", "DisplayName", "", m_translator.GetCategoryDisplayNameById(categoryId));
                        }
                    }

                    XPathNodeIterator views = resultNav.Select(resultNav.Compile("//View"));
                    if (views != null)
                    {
                        while (views.MoveNext())
                        {
                            XPathNavigator viewNav = views.Current;
                            string viewId = viewNav.GetAttribute("ViewID", "");

                            viewNav.CreateAttribute("", "DisplayName", "", m_translator.GetViewDisplayNameById(viewId));
                            // Without a category filter every view is marked visible with the
                            // literal "True".
                            viewNav.CreateAttribute("", "Visible", "", "True");

                            List<string> fields = new List<string>();
                            m_uiMeta.GetLogicFieldIDsByViewID(viewId, out fields);
                            for(int i = 0; i < fields.Count; i++)
                            {
                                FieldSelectType type = (FieldSelectType)m_uiMeta.GetSelectType(viewId, fields[i]);
                                // This composer writes single-quoted attributes where the filtered
                                // one uses double quotes; both parse to the same attributes.
                                if (type == FieldSelectType.Optional || type == FieldSelectType.DefaultSelected)
                                    viewNav.AppendChild("<Field FieldID='" + fields[i] + "' DisplayName='" + m_translator.GetFieldDisplayNameById(fields[i]) + "' />");
                            }
                        }
                    }                    
                }
            }
            return resultDoc;
        }
    }
}
