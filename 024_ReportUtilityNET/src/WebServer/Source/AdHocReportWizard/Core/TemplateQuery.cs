/*
 * Reads a report template XML document and builds Template and ContentUnit objects from it. Each
 * accessor builds an XPath, puts the unit's priority into its ?priority placeholder, and runs it
 * through the shared XmlQuery. It then hands the node iterator to an anonymous EvalNodeIterator
 * delegate that writes the result into a captured local. GetTemplateObject is the entry point: it
 * reads name and description, fetches units at priorities 1 through TotalUnitCount via GetUnitAt,
 * and passes the layout document to the template's layout. The int overloads only convert to
 * string and forward.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Xml.Xsl;
using System.Xml.XPath;
using AlmeZo.CALLEDOR.Utilities.XmlUtility;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    public sealed class TemplateQuery
    {
        /// <summary>
        /// Shared by every accessor, and left null when the path constructor receives an empty
        /// string.
        /// </summary>
        XmlQuery xmlQuery;
        String filePath = "";

        // Constructor that take a string that is the template name as parm.
        public TemplateQuery(string filepath)
        {
            // With an empty path no XmlQuery is created, so the query methods need a non-empty
            // path on this instance.
            filePath = filepath;
            if (filePath != string.Empty)            
                xmlQuery = new XmlQuery(filePath);                            
        }

        // Constructor that take a stringReader as parm.
        // In customized report, we have manually generated the xml
        // and we want to allow user calling these functions below
        // without saving the xml to the disk.
        public TemplateQuery(StringReader strReader)
        {
            xmlQuery = new XmlQuery(strReader);
        }

        /// <summary>
        /// Units are requested as priorities 1 through TotalUnitCount, so they are expected to be
        /// numbered consecutively from 1. With priorities 1, 2 and 5 the count is 3; unit 3 has no
        /// type, and Enum.Parse in GetUnitAt throws on the empty string.
        /// </summary>
        public Template GetTemplateObject()
        {
            Template target = new Template();

            target.Title = MyName;
            target.Description = Description;

            for (int i = 0; i < TotalUnitCount; i++)
            {
                // Adding 1 turns the zero-based loop index into the one-based priority.
                target.AddUnit(GetUnitAt(i + 1));
            }

            XmlDocument doc = GetLayoutDocument();
            // The layout object takes the document by ref, which is why the call result is held in
            // a local variable first.
            target.Layout.GenerateTemplateLayoutObject(ref doc);

            return target;
        }

        public ContentUnit GetUnitAt(int priority)
        {
            return GetUnitAt(priority.ToString());
        }

        /// <summary>
        /// int.Parse runs first, so a non-numeric priority throws FormatException before any query.
        /// The type attribute must then name a ContentType member exactly, case included, or
        /// Enum.Parse throws.
        /// </summary>
        public ContentUnit GetUnitAt(string priority)
        {
            ContentUnit target = new ContentUnit();

            target.Priority = int.Parse(priority);
            target.Title = GetName(priority);
            
            string unitType = string.Empty;
            unitType = GetUnitType(priority);

            target.MyType = (ContentType)Enum.Parse(typeof(ContentType), unitType);  
            target.StyleDoc = GetStyleDocument(priority);

            // Static text units carry only a message. Every other type is treated as data-bound
            // and reads its view ids, field lists and sort properties.
            switch (target.MyType)
            {
                case ContentType.StaticText:
                    target.Message = GetMessage(priority);
                    break;

                default:
                    target.ViewID = GetViewId(priority);
                    target.CustomViewID = GetCustomViewId(priority);
                    target.CreatorGuid = GetCreatorGuid(priority);

                    // The same two locals serve as out targets for all three field-list calls, so
                    // each title is copied into the unit before the next call overwrites it.
                    string title = string.Empty;
                    string subTitle = string.Empty;
                    target.CategoryField = GetCategoryFieldList(priority, out title, out subTitle);
                    target.CategoryTitle = title;
                    target.SubCategoryTitle = subTitle;
                    
                    target.SeriesField = GetSeriesFieldList(priority, out title);
                    target.SeriesTitle = title;

                    target.DataField = GetDataFieldList(priority, out title);
                    target.ValueTitle = title;

                    target.MyProperties = GetProperty(priority);
                    break;
            }

            return target;
        }

        ////////////////////////////////////////////////////////////////////

        public int TotalUnitCount
        {
            get
            {
                int total = 0;

                // Counts every ContentUnit whatever its priority, so duplicate or gapped
                // priorities still add to the total.
                string xpath = "Template/Contents/ContentUnit";

                // The delegate is created and invoked immediately, capturing total so the count
                // can leave the anonymous method. If Select yields null, the count stays 0.
                XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                    delegate(XPathNodeIterator nodeIt)
                    {
                        if (nodeIt != null)
                        {
                            total = nodeIt.Count;
                        }
                    } );

                iter(xmlQuery.Select(xpath));

                return total;
            }
        }

        public string MyName
        {
            get
            {
                string output = string.Empty;
                string xpath = "Template/TemplateName";

                XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                    delegate(XPathNodeIterator nodeIt)
                    {
                        if (nodeIt != null)
                        {
                            // When several TemplateName nodes match, output keeps being
                            // overwritten, so the last one wins. No match leaves the empty string.
                            while (nodeIt.MoveNext())
                            {
                                XPathNavigator node = nodeIt.Current;
                                output = node.Value;
                            }
                        }
                    } );

                iter(xmlQuery.Select(xpath));

                return output;
            }
        }
                
        public string Description
        {
            get
            {
                string output = string.Empty;
                string xpath = "Template/Description";

                // Reads Description the same way as MyName, with the last match winning.
                XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                    delegate(XPathNodeIterator nodeIt)
                    {
                        if (nodeIt != null)
                        {
                            while (nodeIt.MoveNext())
                            {
                                XPathNavigator node = nodeIt.Current;
                                output = node.Value;
                            }
                        }
                    } );

                iter(xmlQuery.Select(xpath));

                return output;
            }
        }

        public string GetName(int priority)
        {
            return GetName(priority.ToString());
        }

        public string GetName(string priority)
        {
            string output = string.Empty;

            // The priority text is spliced into the expression, so "3" gives
            // Template/Contents/ContentUnit[@priority='3']/UnitName.
            string xpath = "Template/Contents/ContentUnit[@priority='?priority']/UnitName";
            xpath = xpath.Replace("?priority", priority);

            XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        while (nodeIt.MoveNext())
                        {
                            XPathNavigator node = nodeIt.Current;
                            output = node.Value;
                        }
                    }
                } );

            iter(xmlQuery.Select(xpath));

            return output;
        }

        public string GetMessage(int priority)
        {
            return GetMessage(priority.ToString());
        }

        public string GetMessage(string priority)
        {
            // Runs an extra type query first. A non-StaticText unit, or a priority with no unit,
            // returns empty without reading Message.
            if(GetUnitType(priority) != "StaticText")
                return string.Empty;

            string output = string.Empty;

            string xpath = "Template/Contents/ContentUnit[@priority='?priority']/Message";
            xpath = xpath.Replace("?priority", priority);

            XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        while (nodeIt.MoveNext())
                        {
                            XPathNavigator node = nodeIt.Current;
                            output = node.Value;
                        }
                    }
                } );

            iter(xmlQuery.Select(xpath));

            return output;
        }

        public string GetUnitType(int priority)
        {
            return GetUnitType(priority.ToString());
        }

        public string GetUnitType(string priority)
        {
            string output = string.Empty;

            string xpath = "Template/Contents/ContentUnit[@priority='?priority']";
            xpath = xpath.Replace("?priority", priority);

            XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        while (nodeIt.MoveNext())
                        {
                            XPathNavigator node = nodeIt.Current;
                            // GetAttribute gives the empty string when type is absent, and a
                            // missing unit also leaves output empty.
                            output = node.GetAttribute("type", "");
                        }
                    }
                } );

            iter(xmlQuery.Select(xpath));

            return output;
        }

        // default return is the empty style
        public XmlDocument GetStyleDocument(int priority)
        {
            return GetStyleDocument(priority.ToString());
        }

        // default return is the empty style
        public XmlDocument GetStyleDocument(string priority)
        {
            // Starts as a document with no root element. It is replaced by the outer XML of the
            // matching Style element, or by the last one if several match.
            XmlDocument doc = new XmlDocument();

            string xpath = "Template/Contents/ContentUnit[@priority='?priority']/Style";
            xpath = xpath.Replace("?priority", priority);

            XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        while (nodeIt.MoveNext())
                        {
                            XPathNavigator node = nodeIt.Current;
                            doc.LoadXml(node.OuterXml);
                        }
                    }
                    else
                    {
                        // Runs only when Select returns null. An iterator with no matches skips
                        // the loop instead and leaves doc with no root.
                        doc.LoadXml("<Style><Style/>");
                    }
                } );

            iter(xmlQuery.Select(xpath));

            return doc;
        }

        // default return is the empty template layout
        public XmlDocument GetLayoutDocument()
        {
            // Follows the same pattern as GetStyleDocument, loading the TemplateLayout element's
            // outer XML as the document root.
            XmlDocument doc = new XmlDocument();

            string xpath = "Template/TemplateLayout";

            XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        while (nodeIt.MoveNext())
                        {
                            XPathNavigator node = nodeIt.Current;
                            doc.LoadXml(node.OuterXml);
                        }
                    }
                    else
                    {
                        doc.LoadXml("<TemplateLayout><TemplateLayout/>");
                    }
                } );

            iter(xmlQuery.Select(xpath));

            return doc;
        }

        public string GetViewId(int priority)
        {
            return GetViewId(priority.ToString());
        }

        public string GetViewId(string priority)
        {
            string output = string.Empty;

            // ViewId, CustomViewId and CreatorGuid come from the same DataSourceViewDesign element
            // through three separate queries. A missing attribute yields the empty string.
            string xpath = "Template/Contents/ContentUnit[@priority='?priority']/DataSourceViewDesign";
            xpath = xpath.Replace("?priority", priority);

            XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        while (nodeIt.MoveNext())
                        {
                            XPathNavigator node = nodeIt.Current;
                            output = node.GetAttribute("ViewId", "");
                        }
                    }
                } );

            iter(xmlQuery.Select(xpath));

            return output;
        }

        public string GetCustomViewId(int priority)
        {
            return GetCustomViewId(priority.ToString());
        }

        public string GetCustomViewId(string priority)
        {
            string output = string.Empty;

            string xpath = "Template/Contents/ContentUnit[@priority='?priority']/DataSourceViewDesign";
            xpath = xpath.Replace("?priority", priority);

            XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        while (nodeIt.MoveNext())
                        {
                            XPathNavigator node = nodeIt.Current;
                            output = node.GetAttribute("CustomViewId", "");
                        }
                    }
                } );

            iter(xmlQuery.Select(xpath));

            return output;
        }

        public string GetCreatorGuid(int priority)
        {
            return GetCreatorGuid(priority.ToString());
        }

        public string GetCreatorGuid(string priority)
        {
            string output = string.Empty;

            string xpath = "Template/Contents/ContentUnit[@priority='?priority']/DataSourceViewDesign";
            xpath = xpath.Replace("?priority", priority);

            XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        while (nodeIt.MoveNext())
                        {
                            XPathNavigator node = nodeIt.Current;
                            output = node.GetAttribute("CreatorGuid", "");
                        }
                    }
                } );

            iter(xmlQuery.Select(xpath));

            return output;
        }

        /// <summary>
        /// Yields one entry per DataSourceViewDesign across all units in document order. It keeps
        /// duplicates and includes empty strings for designs without CustomViewId.
        /// </summary>
        public List<string> GetAllCustomViewId()
        {
            List<string> output = new List<string>();

            string xpath = "Template/Contents/ContentUnit/DataSourceViewDesign";

            XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        while (nodeIt.MoveNext())
                        {
                            XPathNavigator node = nodeIt.Current;
                            output.Add(node.GetAttribute("CustomViewId", ""));
                        }
                    }
                } );

            iter(xmlQuery.Select(xpath));

            return output;
        }

        public List<ReportField> GetDataFieldList(int priority, out string title)
        {
            title = string.Empty;
            return GetDataFieldList(priority.ToString(), out title);
        }

        public List<ReportField> GetDataFieldList(string priority, out string title)
        {
            List<ReportField> output = new List<ReportField>();
            // A local is used because C# forbids touching an out parameter inside an anonymous
            // method; it is copied to title once the delegate has run.
            string valuetitle = string.Empty;

            string xpath = "Template/Contents/ContentUnit[@priority='?priority']/DataSourceViewDesign/SelectedFields/DataFields";
            xpath = xpath.Replace("?priority", priority);

            XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        // Only the first DataFields element is read. Its ValueTitle becomes the
                        // title, and each of its element children becomes one Data field.
                        if (nodeIt.MoveNext())
                        {
                            XPathNavigator node = nodeIt.Current;
                            valuetitle = node.GetAttribute("ValueTitle", "");

                            if (node.HasChildren)
                            {
                                // MoveToChild moves this navigator itself onto the first element
                                // child, and the do/while then steps through element siblings,
                                // skipping text and comments.
                                if (node.MoveToChild(XPathNodeType.Element))
                                {
                                    do
                                    {
                                        ReportField one = new ReportField(
                                            FieldType.Data,
                                            node.GetAttribute("FieldId", ""));
                                        // Optional attributes apply only when non-empty, so
                                        // otherwise the ReportField keeps its defaults; a present
                                        // but malformed number or enum name throws. For example,
                                        // FieldId="F1" SortedRank="2" gives a Data field F1 with
                                        // rank 2 and default grouping and order.
                                        if (node.GetAttribute("GroupBy", "") != string.Empty)
                                            one.GroupType = ContentUnit.ToGroupType(node.GetAttribute("GroupBy", ""));
                                        if (node.GetAttribute("FunctorIndex", "") != string.Empty)
                                            one.FunctorIndex = int.Parse(node.GetAttribute("FunctorIndex", ""));
                                        if (node.GetAttribute("CategorizedLevel", "") != string.Empty)
                                            one.CategoriedLevel = int.Parse(node.GetAttribute("CategorizedLevel", ""));
                                        if (node.GetAttribute("SortedRank", "") != string.Empty)
                                            one.SortedRank = int.Parse(node.GetAttribute("SortedRank", ""));
                                        if (node.GetAttribute("OrderBy", "") != string.Empty)
                                            one.OrderBy = (OrderType)Enum.Parse(typeof(OrderType), node.GetAttribute("OrderBy", ""));

                                        output.Add(one);
                                    }
                                    while (node.MoveToNext(XPathNodeType.Element));
                                }
                            }
                        }
                    }
                } );

            iter(xmlQuery.Select(xpath));

            title = valuetitle;
            return output;
        }

        public List<ReportField> GetCategoryFieldList(int priority, out string title, out string subtitle)
        {
            title = string.Empty;
            subtitle = string.Empty;
            return GetCategoryFieldList(priority.ToString(), out title, out subtitle);
        }

        public List<ReportField> GetCategoryFieldList(string priority, out string title, out string subtitle)
        {
            List<ReportField> output = new List<ReportField>();
            // These locals stand in for the two out parameters, which the anonymous method cannot
            // assign.
            string categoryTitle = string.Empty;
            string categorySubTitle = string.Empty;

            string xpath = "Template/Contents/ContentUnit[@priority='?priority']/DataSourceViewDesign/SelectedFields/CategoryFields";
            xpath = xpath.Replace("?priority", priority);

            XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        // As with data fields, only the first CategoryFields element counts. Its
                        // Title and SubTitle become the titles, and each element child becomes a
                        // Category field.
                        if (nodeIt.MoveNext())
                        {
                            XPathNavigator node = nodeIt.Current;
                            categoryTitle = node.GetAttribute("Title", "");
                            categorySubTitle = node.GetAttribute("SubTitle", "");

                            if (node.HasChildren)
                            {
                                if (node.MoveToChild(XPathNodeType.Element))
                                {
                                    do
                                    {
                                        ReportField one = new ReportField(
                                            FieldType.Category,
                                            node.GetAttribute("FieldId", ""));
                                        if (node.GetAttribute("GroupBy", "") != string.Empty)
                                            one.GroupType = ContentUnit.ToGroupType(node.GetAttribute("GroupBy", ""));
                                        if (node.GetAttribute("FunctorIndex", "") != string.Empty)
                                            one.FunctorIndex = int.Parse(node.GetAttribute("FunctorIndex", ""));
                                        if (node.GetAttribute("CategorizedLevel", "") != string.Empty)
                                            one.CategoriedLevel = int.Parse(node.GetAttribute("CategorizedLevel", ""));
                                        if (node.GetAttribute("SortedRank", "") != string.Empty)
                                            one.SortedRank = int.Parse(node.GetAttribute("SortedRank", ""));
                                        if (node.GetAttribute("OrderBy", "") != string.Empty)
                                            one.OrderBy = (OrderType)Enum.Parse(typeof(OrderType), node.GetAttribute("OrderBy", ""));

                                        output.Add(one);
                                    }
                                    while (node.MoveToNext(XPathNodeType.Element));
                                }
                            }
                        }
                    }
                } );

            iter(xmlQuery.Select(xpath));

            title = categoryTitle;
            subtitle = categorySubTitle;
            return output;
        }

        public List<ReportField> GetSeriesFieldList(int priority, out string title)
        {
            title = string.Empty;
            return GetSeriesFieldList(priority.ToString(), out title);
        }

        public List<ReportField> GetSeriesFieldList(string priority, out string title)
        {
            List<ReportField> output = new List<ReportField>();
            string label = string.Empty;

            string xpath = "Template/Contents/ContentUnit[@priority='?priority']/DataSourceViewDesign/SelectedFields/SeriesFields";
            xpath = xpath.Replace("?priority", priority);

            XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        // Only the first SeriesFields element is read. Its Title becomes the
                        // series title, and its element children become Series fields.
                        if (nodeIt.MoveNext())
                        {
                            XPathNavigator node = nodeIt.Current;
                            label = node.GetAttribute("Title", "");

                            if (node.HasChildren)
                            {
                                if (node.MoveToChild(XPathNodeType.Element))
                                {
                                    do
                                    {
                                        ReportField one = new ReportField(
                                            FieldType.Series,
                                            node.GetAttribute("FieldId", ""));
                                        if (node.GetAttribute("GroupBy", "") != string.Empty)
                                            one.GroupType = ContentUnit.ToGroupType(node.GetAttribute("GroupBy", ""));
                                        if (node.GetAttribute("FunctorIndex", "") != string.Empty)
                                            one.FunctorIndex = int.Parse(node.GetAttribute("FunctorIndex", ""));
                                        if (node.GetAttribute("CategorizedLevel", "") != string.Empty)
                                            one.CategoriedLevel = int.Parse(node.GetAttribute("CategorizedLevel", ""));
                                        if (node.GetAttribute("SortedRank", "") != string.Empty)
                                            one.SortedRank = int.Parse(node.GetAttribute("SortedRank", ""));
                                        if (node.GetAttribute("Orderby", "") != string.Empty)
                                            one.OrderBy = (OrderType)Enum.Parse(typeof(OrderType), node.GetAttribute("Orderby", ""));

                                        output.Add(one);
                                    }
                                    while (node.MoveToNext(XPathNodeType.Element));
                                }
                            }
                        }
                    }
                } );

            iter(xmlQuery.Select(xpath));

            title = label;
            return output;
        }

        public List<Property> GetProperty(int priority)
        {
            return GetProperty(priority.ToString());
        }

        public List<Property> GetProperty(string priority)
        {
            // Unlike the field lists, every matching Property element becomes an entry.
            List<Property> output = new List<Property>();

            string xpath = "Template/Contents/ContentUnit[@priority='?priority']/DataSourceViewDesign/Properties/Property";
            xpath = xpath.Replace("?priority", priority);

            XmlQuery.EvalNodeIterator iter = new XmlQuery.EvalNodeIterator(
                delegate(XPathNodeIterator nodeIt)
                {
                    if (nodeIt != null)
                    {
                        while (nodeIt.MoveNext())
                        {
                            XPathNavigator node = nodeIt.Current;

                            // SortedFieldType, SortedOn, OrderBy and DisplayQuantity are all
                            // required. A missing one reads as the empty string, which Enum.Parse
                            // or int.Parse rejects by throwing.
                            Property one = new Property((FieldType)Enum.Parse(typeof(FieldType), node.GetAttribute("SortedFieldType", "")));

                            one.TypeOfSortedOn = (SortedOn)Enum.Parse(typeof(SortedOn), node.GetAttribute("SortedOn", ""));
                            one.OrderBy = (OrderType)Enum.Parse(typeof(OrderType), node.GetAttribute("OrderBy", ""));
                            one.TopN = int.Parse(node.GetAttribute("DisplayQuantity", ""));

                            // Only the exact lowercase text true sets a flag; True, 1 or a missing
                            // attribute all give false.
                            if (node.GetAttribute("EnableFilter", "") == "true") one.IsFiltered = true;
                            else one.IsFiltered = false;
                            if (node.GetAttribute("Aggregate", "") == "true") one.IsAggregated = true;
                            else one.IsAggregated = false;

                            output.Add(one);
                        }
                    }
                } );

            iter(xmlQuery.Select(xpath));

            return output;
        }    
    }
}
