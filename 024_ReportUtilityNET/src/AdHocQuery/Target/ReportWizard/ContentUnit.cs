/*
 * Holds one report content unit, either static text or a typed element such as a bar, line or pie
 * chart, and serializes it into a ContentUnit XML fragment. It keeps titles, three ordered field
 * lists (category, series, data), property entries keyed by field type and an optional style
 * document. Text properties revise values through ReportUtility on the way in and out, but the XML
 * builders write the stored, input-revised fields directly. OuterXml wraps InnerXml with the type
 * name and priority, and InnerXml picks a static-text body or a chart body. The chart body's style
 * comes from StyleDoc or a per-type default and is followed by the selected fields, an empty
 * criteria element and the properties. List getters hand out the live lists, so callers and the
 * adders change the same objects.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Text;
  using System.Xml;
  using log4net;

  /// <summary>
  /// content unit, not for any specific chart element
  /// </summary>
  public class ContentUnit
  {
    /// <summary>
    /// Category fields, emitted inside CategoryFields and searched after the series fields by
    /// TimeFields and GetGroupTypeByField.
    /// </summary>
    private List<ReportField> m_CategoryFields;
    private List<ReportField> m_DatadFields;
    private List<ReportField> m_SeriesFields;
    /// <summary>
    /// Holds the input-revised form; InnerXml writes this stored value as UnitName, while the Title
    /// getter returns the output-revised form.
    /// </summary>
    private string m_Title;
    private string m_CategoryAxisTtitle;
    private string m_SubCategoryTtitle;
    private string m_ValueAxisTitle;
    private string m_SeriesTitle;

    /// <summary>
    /// Only serialized when the type is StaticText; chart bodies ignore it.
    /// </summary>
    private string m_Message;
    private ContentType m_Type;
    /// <summary>
    /// Identifies the unit within a Template, which finds, swaps and renumbers units by this value;
    /// it is written as the priority attribute and stays 0 until assigned.
    /// </summary>
    private int m_Priority;
    private string m_ViewId;
    private string m_CustomViewID;
    /// <summary>
    /// SetProperties replaces an entry with the same SortedFieldType rather than adding a second
    /// one, but the MyProperties setter can replace the whole list with anything.
    /// </summary>
    private List<Property> m_Properties;
    /// <summary>
    /// Starts as an empty document whose OuterXml is an empty string, which makes InnerXml fall
    /// back to a default style; InnerXml reads its OuterXml unconditionally for non-static-text
    /// units, so it must not be set to null.
    /// </summary>
    private XmlDocument m_StyleDoc;
    private string m_CreatorGuid;

    /// <summary>
    /// constructor
    /// </summary>
    public ContentUnit()
    {
      // Every string starts empty and every list and the style document are created here, so
      // serialization emits empty values rather than failing unless a setter later assigns null.
      m_CategoryFields = new List<ReportField>();
      m_DatadFields = new List<ReportField>();
      m_SeriesFields = new List<ReportField>();

      m_Title = string.Empty;
      m_Message = string.Empty;
      m_ViewId = string.Empty;
      m_CustomViewID = string.Empty;
      m_CreatorGuid = string.Empty;
      m_Type = ContentType.Unknown;
      m_StyleDoc = new XmlDocument();

      m_CategoryAxisTtitle = string.Empty;
      m_SubCategoryTtitle = string.Empty;
      m_ValueAxisTitle = string.Empty;
      m_SeriesTitle = string.Empty;

      m_Properties = new List<Property>();
    }

    /// <summary>
    /// Get and Set Title attribute
    /// </summary>
    public string Title
    {
      get
      {
        // A value passes through ReviseXMLInput when set and ReviseXMLOutput when read, so a set
        // followed by a get goes through both conversions.
        return ReportUtility.ReviseXMLOutput(m_Title);
      }
      set
      {
        m_Title = ReportUtility.ReviseXMLInput(value);
      }
    }

    /// <summary>
    /// get and set Message attribute
    /// </summary>
    public string Message
    {
      get
      {
        return ReportUtility.ReviseXMLOutput(m_Message);
      }
      set
      {
        m_Message = ReportUtility.ReviseXMLInput(value);
      }
    }

    /// <summary>
    /// get and set value axis title
    /// </summary>
    public string ValueTitle
    {
      get
      {
        return ReportUtility.ReviseXMLOutput(m_ValueAxisTitle);
      }
      set
      {
        m_ValueAxisTitle = ReportUtility.ReviseXMLInput(value);
      }
    }

    /// <summary>
    /// get and set CategoryTtile
    /// </summary>
    public string CategoryTitle
    {
      get
      {
        return ReportUtility.ReviseXMLOutput(m_CategoryAxisTtitle);
      }
      set
      {
        m_CategoryAxisTtitle = ReportUtility.ReviseXMLInput(value);
      }
    }

    /// <summary>
    /// get and set SeriesTitle
    /// </summary>
    public string SeriesTitle
    {
      get
      {
        return ReportUtility.ReviseXMLOutput(m_SeriesTitle);
      }
      set
      {
        m_SeriesTitle = ReportUtility.ReviseXMLInput(value);
      }
    }

    /// <summary>
    /// get and set SubCategoryTitle
    /// </summary>
    public string SubCategoryTitle
    {
      get
      {
        return ReportUtility.ReviseXMLOutput(m_SubCategoryTtitle);
      }
      set
      {
        m_SubCategoryTtitle = ReportUtility.ReviseXMLInput(value);
      }
    }


    /// <summary>
    /// get and set Creator Guid
    /// </summary>
    public string CreatorGuid
    {
      get
      {
        return m_CreatorGuid;
      }
      set
      {
        m_CreatorGuid = value;
      }
    }

    /// <summary>
    /// get and set StyleDoc
    /// </summary>
    public XmlDocument StyleDoc
    {
      get
      {
        return m_StyleDoc;
      }
      set
      {
        m_StyleDoc = value;
      }
    }

    /// <summary>
    /// set and get ContentType
    /// </summary>
    public ContentType MyType
    {
      get
      {
        return m_Type;
      }
      set
      {
        m_Type = value;
      }
    }

    /// <summary>
    /// set and get ViewID
    /// </summary>
    public string ViewID
    {
      get
      {
        return m_ViewId;
      }
      set
      {
        m_ViewId = value;
      }
    }

    /// <summary>
    /// set and get CustomViewID
    /// </summary>
    public string CustomViewID
    {
      get
      {
        return m_CustomViewID;
      }
      set
      {
        m_CustomViewID = value;
      }
    }

    /// <summary>
    /// set and get priority
    /// </summary>
    public int Priority
    {
      get
      {
        return m_Priority;
      }
      set
      {
        m_Priority = value;
      }
    }

    /// <summary>
    /// set and get DataField
    /// </summary>
    public List<ReportField> DataField
    {
      // Returns the live list; items added through it keep whatever FieldType they already had,
      // unlike AddDataField(ReportField), which stamps Data.
      get
      {
        return m_DatadFields;
      }
      set
      {
        m_DatadFields = value;
      }
    }

    /// <summary>
    /// set and get SeriesField
    /// </summary>
    public List<ReportField> SeriesField
    {
      get
      {
        return m_SeriesFields;
      }
      set
      {
        m_SeriesFields = value;
      }
    }

    /// <summary>
    /// Set and get category field
    /// </summary>
    public List<ReportField> CategoryField
    {
      get
      {
        return m_CategoryFields;
      }
      set
      {
        m_CategoryFields = value;
      }
    }

    /// <summary>
    /// Get data field count
    /// </summary>
    public int DataCount
    {
      get
      {
        return m_DatadFields.Count;
      }
    }

    /// <summary>
    /// Get series count
    /// </summary>
    public int SeriesCount
    {
      get
      {
        return m_SeriesFields.Count;
      }
    }

    /// <summary>
    /// Get category count
    /// </summary>
    public int CategoryCount
    {
      get
      {
        return m_CategoryFields.Count;
      }
    }

    /// <summary>
    /// Get data field
    /// </summary>
    /// <param name="i">integer counter</param>
    /// <returns>ReportField</returns>
    public ReportField GetDataFieldAt(int i)
    {
      // Indexes the list directly; an index outside 0..DataCount-1 throws
      // ArgumentOutOfRangeException.
      return m_DatadFields[i];
    }

    /// <summary>
    /// Get series field
    /// </summary>
    /// <param name="i">integer counter</param>
    /// <returns>ReportField</returns>
    public ReportField GetSeriesFieldAt(int i)
    {
      return m_SeriesFields[i];
    }

    /// <summary>
    /// Get category field
    /// </summary>
    /// <param name="i">integer counter</param>
    /// <returns>ReportField</returns>
    public ReportField GetCategoryFieldAt(int i)
    {
      return m_CategoryFields[i];
    }

    /// <summary>
    /// Add data field by field name
    /// </summary>
    /// <param name="fieldname">field name</param>
    public void AddDataField(string fieldname, int functorIndex)
    {
      m_DatadFields.Add(new ReportField(FieldType.Data, fieldname, functorIndex));
    }

    /// <summary>
    /// Add data field by field name
    /// </summary>
    /// <param name="fieldname">field name</param>
    public void AddDataField(string fieldname)
    {
      m_DatadFields.Add(new ReportField(FieldType.Data, fieldname));
    }

    /// <summary>
    /// Add data field
    /// </summary>
    /// <param name="field">data field</param>
    public void AddDataField(ReportField field)
    {
      // Overwrites the caller's FieldType and stores the same object, so later changes through
      // either reference affect this unit.
      field.FieldType = FieldType.Data;
      m_DatadFields.Add(field);
    }

    /// <summary>
    /// Add data fields
    /// </summary>
    /// <param name="fieldnames">field names</param>
    public void AddDataFields(string[] fieldnames)
    {
      // Empty names are skipped; a null array or null element throws NullReferenceException at the
      // Length checks.
      for (int i = 0; i < fieldnames.Length; ++i)
      {
        if (fieldnames[i].Length > 0)
        {
          m_DatadFields.Add(new ReportField(FieldType.Data, fieldnames[i]));
        }
      }
    }

    /// <summary>
    /// Keeps only fields with IsCategorizedField and orders them by CategoriedLevel ascending
    /// through the SortedList; levels 2 and 1 come back as [level 1, level 2]. Two categorized
    /// fields with the same level make Add throw ArgumentException.
    /// </summary>
    public List<ReportField> GetCategorizedDataField()
    {
      SortedList<int, ReportField> rankedList = new SortedList<int, ReportField>();
      for (int i = 0; i < m_DatadFields.Count; ++i)
      {
        if (m_DatadFields[i].IsCategorizedField)
        {
          rankedList.Add(m_DatadFields[i].CategoriedLevel, m_DatadFields[i]);
        }
      }
      List<ReportField> returnfield = new List<ReportField>();
      foreach(ReportField field in rankedList.Values)
      {
        returnfield.Add(field);
      }
      return returnfield;
    }

    /// <summary>
    /// Same ordering scheme keyed by SortedRank: only IsSortedField fields are returned, ascending
    /// by rank, and a duplicate rank throws ArgumentException from SortedList.Add.
    /// </summary>
    public List<ReportField> GetSortedDataField()
    {
      SortedList<int, ReportField> rankedList = new SortedList<int, ReportField>();
      for (int i = 0; i < m_DatadFields.Count; ++i)
      {
        if (m_DatadFields[i].IsSortedField)
        {
          rankedList.Add(m_DatadFields[i].SortedRank, m_DatadFields[i]);
        }
      }
      List<ReportField> returnfield = new List<ReportField>();
      foreach(ReportField field in rankedList.Values)
      {
        returnfield.Add(field);
      }
      return returnfield;
    }

    /// <summary>
    /// Clear Fields
    /// </summary>
    public void ClearFields()
    {
      // Empties all three field lists but leaves titles, properties, style and type untouched.
      m_DatadFields.Clear();
      m_CategoryFields.Clear();
      m_SeriesFields.Clear();
    }

    /// <summary>
    /// Add category field
    /// </summary>
    /// <param name="field">category field</param>
    public void AddCategoryField(string fieldname, GroupType value)
    {
      // Creates a Category field carrying a group type, which TimeFields and GetGroupTypeByField
      // later read back.
      m_CategoryFields.Add(new ReportField(FieldType.Category, fieldname, value));
    }

    /// <summary>
    /// Add category field by field name
    /// </summary>
    /// <param name="fieldname">field name</param>
    public void AddCategoryField(string fieldname)
    {
      m_CategoryFields.Add(new ReportField(FieldType.Category, fieldname));
    }

    /// <summary>
    /// Add category field
    /// </summary>
    /// <param name="field">category field</param>
    public void AddCategoryField(ReportField field)
    {
      field.FieldType = FieldType.Category;
      m_CategoryFields.Add(field);
    }

    /// <summary>
    /// Add category fields
    /// </summary>
    /// <param name="fieldnames">field names</param>
    public void AddCategoryFields(string[] fieldnames)
    {
      for (int i = 0; i < fieldnames.Length; ++i)
      {
        if (fieldnames[i].Length > 0)
        {
          m_CategoryFields.Add(new ReportField(FieldType.Category, fieldnames[i]));
        }
      }
    }

    /// <summary>
    /// Add series field
    /// </summary>
    /// <param name="field">series field</param>
    public  void AddSeriesField(string fieldname, GroupType value)
    {
      // Creates a Series field carrying a group type; series fields are searched first by
      // GetGroupTypeByField.
      m_SeriesFields.Add(new ReportField(FieldType.Series, fieldname, value));
    }

    /// <summary>
    /// Add series field
    /// </summary>
    /// <param name="field">series field</param>
    public void AddSeriesField(ReportField field)
    {
      field.FieldType = FieldType.Series;
      m_SeriesFields.Add(field);
    }

    /// <summary>
    /// Add series field by field name
    /// </summary>
    /// <param name="fieldname">field name</param>
    public void AddSeriesField(string fieldname)
    {
      m_SeriesFields.Add(new ReportField(FieldType.Series, fieldname));
    }

    /// <summary>
    /// Add series fields
    /// </summary>
    /// <param name="fieldnames">field names</param>
    public void AddSeriesFields(string[] fieldnames)
    {
      for (int i = 0; i < fieldnames.Length; ++i)
      {
        if (fieldnames[i].Length > 0)
        {
          m_SeriesFields.Add(new ReportField(FieldType.Series, fieldnames[i]));
        }
      }
    }

    /// <summary>
    /// Get Time Fields
    /// </summary>
    public Dictionary<string, GroupType> TimeFields
    {
      // Builds a new dictionary on every read, series fields first, then category fields, taking
      // only those whose GroupType is not None. A name that appears twice with a non-None group,
      // e.g. "Date" in both series and category, makes Dictionary.Add throw ArgumentException.
      get
      {
        Dictionary<string, GroupType> returnvalue = new Dictionary<string, GroupType>();
        for (int i = 0; i < m_SeriesFields.Count; ++i)
        {
          if (m_SeriesFields[i].GroupType != GroupType.None)
          {
            returnvalue.Add(m_SeriesFields[i].Name, m_SeriesFields[i].GroupType);
          }
        }
        for (int i = 0; i < m_CategoryFields.Count; ++i)
        {
          if (m_CategoryFields[i].GroupType != GroupType.None)
          {
            returnvalue.Add(m_CategoryFields[i].Name, m_CategoryFields[i].GroupType);
          }
        }
        return returnvalue;
      }
    }

    /// <summary>
    /// get the GroupType by a specific field
    /// </summary>
    /// <param name="field">field name</param>
    /// <returns>group type of the field</returns>
    public GroupType GetGroupTypeByField(string field)
    {
      // Series fields are searched before category fields and the first name match wins; Unknown
      // means no field has that name, distinct from None, which means a field exists but is not
      // grouped.
      for (int i = 0; i < m_SeriesFields.Count; ++i)
      {
        if (m_SeriesFields[i].Name == field)
        {
          return m_SeriesFields[i].GroupType;
        }
      }
      for (int i = 0; i < m_CategoryFields.Count; ++i)
      {
        if (m_CategoryFields[i].Name == field)
        {
          return m_CategoryFields[i].GroupType;
        }
      }
      return GroupType.Unknown;
    }

    /// <summary>
    /// Get and set Properties
    /// </summary>
    public List<Property> MyProperties
    {
      get
      {
        return m_Properties;
      }
      set
      {
        m_Properties = value;
      }
    }

    /// <summary>
    /// get property
    /// </summary>
    /// <param name="type">field type</param>
    /// <returns>field property</returns>
    public Property GetProperties(FieldType type)
    {
      // Returns the first entry with a matching SortedFieldType; when none matches, a fresh
      // Property of type Unknown is returned that is not stored, so changing it has no effect on
      // this unit.
      for (int i = 0; i < m_Properties.Count; ++i)
      {
        if (m_Properties[i].SortedFieldType == type)
        {
          return m_Properties[i];
        }
      }
      return new Property(FieldType.Unknown);
    }

    /// <summary>
    /// set property
    /// </summary>
    /// <param name="property">field property</param>
    public void SetProperties(Property property)
    {
      // Unknown entries are rejected, so the not-found result of GetProperties can never be stored
      // back.
      if (property.SortedFieldType == FieldType.Unknown)
      {
        return;
      }
      for (int i = 0; i < m_Properties.Count; ++i)
      {
        if (m_Properties[i].SortedFieldType == property.SortedFieldType)
        {
          m_Properties[i] = property;
          return;
        }
      }
      m_Properties.Add(property);
    }

    /// <summary>
    /// remove property
    /// </summary>
    /// <param name="type">field type</param>
    public void RemoveProperties(FieldType type)
    {
      if (type == FieldType.Unknown)
      {
        return;
      }
      // Removes only the first entry of the given type and stops; nothing happens when no entry
      // matches.
      for (int i = 0; i < m_Properties.Count; ++i)
      {
        if (m_Properties[i].SortedFieldType == type)
        {
          m_Properties.RemoveAt(i);
          return;
        }
      }
      return;
    }

    /// <summary>
    /// Type enum to string
    /// </summary>
    public string TypeToString()
    {
      return this.m_Type.ToString();
    }

    /// <summary>
    /// convert string to ContentType value
    /// </summary>
    /// <param name="type">element type</param>
    public void SetStringToType(string type)
    {
      // Enum.Parse is case-sensitive here; an unrecognised name, empty string or null falls back
      // to Unknown, while a numeric string is accepted by Enum.Parse even when no member has that
      // value.
      try
      {
        m_Type = (ContentType)(Enum.Parse(typeof(ContentType), type));
      }
      catch (Exception)
      {
        m_Type = ContentType.Unknown;
      }
    }
    /// <summary>
    /// Used only for debug tracing on entry to and exit from InnerXml.
    /// </summary>
    private static readonly ILog m_logger = LogManager.GetLogger(typeof(ContentUnit));

    /// <summary>
    /// Turn 0,1,24,168,720 to None, Hour, Day, Week and Month respectively
    /// </summary>
    /// <param name="value">0,1,24,168,720</param>
    /// <returns>None, Hour, Day, Week or Month</returns>
    public static GroupType ToGroupType(String value)
    {
      // Any other string, including null or "48", falls through to Day rather than None.
      switch (value)
      {
      case "0":
        return GroupType.None;
      case "1":
        return GroupType.Hour;
      case "24":
        return GroupType.Day;
      case "168":
        return GroupType.Week;
      case "720":
        return GroupType.Month;
      default:
        return GroupType.Day;
      }
    }

    /// <summary>
    /// default bar style
    /// </summary>
    /// <returns>default bar style</returns>
    public string DefaultBarStyle()
    {
      // A fixed fragment in which only the title and legend fonts come from UtilityRes; the
      // ampersands in queryformat are already written as &amp; so the fragment stays well-formed
      // XML.
      StringBuilder strBuilder = new StringBuilder();
      strBuilder.Append("<Style>");
      strBuilder.Append("<Size width=\"750\" height=\"600\"/>");
      strBuilder.Append("<Background bgcolor=\"FFFFFF\" edgecolor=\"000000\" />");
      strBuilder.Append(string.Format("<Title font=\"{0}\"  color=\"FFFFFF\" bgcolor=\"804000\" />",UtilityRes.TitleFont));
      strBuilder.Append("<Plotarea  bgcolor=\"FFFFFF\" altbgcolor=\"C0C0C0\" edgecolor=\"000000\"/>");
      strBuilder.Append(string.Format("<Legend  style=\"HORIZONTAL\" font=\"{0}\" bgcolor=\"FFFFFF\" edgecolor=\"000000\"/>", UtilityRes.LegendFont));
      strBuilder.Append("<ImageMap url=\"xxx.aspx\" queryformat=\"x={x}&amp;&amp;value={value}\" title=\"teststyle\"/>");
      strBuilder.Append("</Style>");
      return strBuilder.ToString();
    }

    /// <summary>
    /// default line style
    /// </summary>
    /// <returns>default line style</returns>
    public string DefaultLineStyle()
    {
      // Produces the same elements and values as the bar default and differs only in whitespace
      // inside the Title tag.
      StringBuilder strBuilder = new StringBuilder();
      strBuilder.Append("<Style>");
      strBuilder.Append("<Size width=\"750\" height=\"600\"/>");
      strBuilder.Append("<Background bgcolor=\"FFFFFF\" edgecolor=\"000000\" />");
      strBuilder.Append(string.Format("<Title  font=\"{0}\" color=\"FFFFFF\" bgcolor=\"804000\" />",UtilityRes.TitleFont));
      strBuilder.Append("<Plotarea  bgcolor=\"FFFFFF\" altbgcolor=\"C0C0C0\" edgecolor=\"000000\"/>");
      strBuilder.Append(string.Format("<Legend  style=\"HORIZONTAL\" font=\"{0}\" bgcolor=\"FFFFFF\" edgecolor=\"000000\"/>", UtilityRes.LegendFont));
      strBuilder.Append("<ImageMap url=\"xxx.aspx\" queryformat=\"x={x}&amp;&amp;value={value}\" title=\"teststyle\"/>");
      strBuilder.Append("</Style>");
      return strBuilder.ToString();
    }

    /// <summary>
    /// default pie style
    /// </summary>
    /// <returns>default pie style</returns>
    public string DefaultPieStyle()
    {
      // Differs from the bar and line defaults only in the Legend style, which is VERTICAL instead
      // of HORIZONTAL.
      StringBuilder strBuilder = new StringBuilder();
      strBuilder.Append("<Style>");
      strBuilder.Append("<Size width=\"750\" height=\"600\"/>");
      strBuilder.Append("<Background bgcolor=\"FFFFFF\" edgecolor=\"000000\" />");
      strBuilder.Append(string.Format("<Title font=\"{0}\"  color=\"FFFFFF\" bgcolor=\"804000\" />",UtilityRes.TitleFont));
      strBuilder.Append("<Plotarea bgcolor=\"FFFFFF\" altbgcolor=\"C0C0C0\" edgecolor=\"000000\"/>");
      strBuilder.Append(string.Format("<Legend style=\"VERTICAL\" font=\"{0}\"  bgcolor=\"FFFFFF\" edgecolor=\"000000\"/>", UtilityRes.LegendFont));
      strBuilder.Append("<ImageMap url=\"xxx.aspx\" queryformat=\"x={x}&amp;&amp;value={value}\" title=\"teststyle\"/>");
      strBuilder.Append("</Style>");
      return strBuilder.ToString();
    }

    /// <summary>
    /// get outer xml
    /// </summary>
    public string OuterXml
    {
      get
      {
        StringBuilder strBuilder = new StringBuilder();
        // Rebuilt on every read. A BarChart unit with priority 3 starts with <ContentUnit  type=
        // "BarChart" priority="3">, with the extra spaces coming from the string literals.
        strBuilder.Append("<ContentUnit " + " type= \"" + TypeToString() + "\""
          + " priority=\"" + this.m_Priority.ToString() + "\">");
        strBuilder.Append(this.InnerXml);
        strBuilder.Append("</ContentUnit>");
        return strBuilder.ToString();
      }
    }

    /// <summary>
    /// Get inner Xml
    /// </summary>
    public string InnerXml
    {
      get
      {
        m_logger.Debug("Enter InnerXML Attribution : get");
        StringBuilder strBuilder = new StringBuilder();
        // Static text carries only UnitName and Message; style, data source, fields and properties
        // are omitted.
        if (m_Type == ContentType.StaticText)
        {
          strBuilder.Append("<UnitName>" + m_Title + "</UnitName>"); 
          strBuilder.Append("<Message>" + m_Message + "</Message>");
        }
        else
        {
          // Chart bodies are written in the order UnitName, Style, then DataSourceViewDesign
          // holding SelectedFields, Criteria and Properties.
          strBuilder.Append("<UnitName>" + m_Title + "</UnitName>");
          // A non-empty StyleDoc is used for every type; otherwise bar, line and pie units get
          // their default style and any other type, including Unknown, gets an empty Style
          // element.
          if (m_StyleDoc.OuterXml != string.Empty)
          {
            strBuilder.Append(m_StyleDoc.OuterXml);
          }
          else if (m_Type == ContentType.BarChart && m_StyleDoc.OuterXml == string.Empty)
          {
            strBuilder.Append(DefaultBarStyle());
          }
          else if (m_Type == ContentType.LineChart && m_StyleDoc.OuterXml == string.Empty)
          {
            strBuilder.Append(DefaultLineStyle());
          }
          else if (m_Type == ContentType.PieChart && m_StyleDoc.OuterXml == string.Empty)
          {
            strBuilder.Append(DefaultPieStyle());
          }
          else
          {
            strBuilder.Append("<Style></Style>");
          }
          m_logger.Debug("Type : " + m_Type.ToString());
          // View id, custom view id and creator guid are written verbatim as attribute values.
          strBuilder.Append("<DataSourceViewDesign ViewId=\"" + m_ViewId +
            "\" CustomViewId=\"" + m_CustomViewID + "\" CreatorGuid=\"" + m_CreatorGuid + "\">");
          strBuilder.Append(GetSlectedFieldsXml());
          // according to the requirement of design, the system will use the defualt criteria.
          strBuilder.Append("<Criteria></Criteria>");

          strBuilder.Append("<Properties>");
          // Each property contributes its own OuterXml in list order; an empty list yields an
          // empty Properties element.
          for(int i = 0; i < m_Properties.Count; ++i)
          {
           strBuilder.Append(m_Properties[i].OuterXml); 
          }
          strBuilder.Append("</Properties>");

          strBuilder.Append("</DataSourceViewDesign>");

        }
        m_logger.Debug("Exit InnerXML Attribution : get");
        return strBuilder.ToString();
      }
    }

    /// <summary>
    /// Always emits all three containers in the order category, series, data, even when a list is
    /// empty, using the stored input-revised titles as attributes. With no fields and no titles it
    /// yields &lt;SelectedFields&gt;&lt;CategoryFields Title=""
    /// SubTitle=""&gt;&lt;/CategoryFields&gt;&lt;SeriesFields
    /// Title=""&gt;&lt;/SeriesFields&gt;&lt;DataFields
    /// ValueTitle=""&gt;&lt;/DataFields&gt;&lt;/SelectedFields&gt;.
    /// </summary>
    private string GetSlectedFieldsXml()
    {
      StringBuilder returnstring = new StringBuilder();

      returnstring.Append("<SelectedFields>");

      returnstring.Append(string.Format("<CategoryFields Title=\"{0}\" SubTitle=\"{1}\">", this.m_CategoryAxisTtitle, this.m_SubCategoryTtitle));
      for (int i = 0; i < m_CategoryFields.Count; ++i)
      {
        returnstring.Append(m_CategoryFields[i].OuterXml);
      }
      returnstring.Append("</CategoryFields>");

      returnstring.Append(string.Format("<SeriesFields Title=\"{0}\">", this.m_SeriesTitle));
      for (int i = 0; i < m_SeriesFields.Count; ++i)
      {
        returnstring.Append(m_SeriesFields[i].OuterXml);
      }
      returnstring.Append("</SeriesFields>");

      returnstring.Append(string.Format("<DataFields ValueTitle=\"{0}\">", this.m_ValueAxisTitle));
      for (int i = 0; i < m_DatadFields.Count; ++i)
      {
        returnstring.Append(m_DatadFields[i].OuterXml);
      }
      returnstring.Append("</DataFields>");

      returnstring.Append("</SelectedFields>");
      return returnstring.ToString();
    }

    private string GetBoolString(bool value)
    {
      if (value == true)
      {
        return "true";
      }
      return "false";
    }
  }
}
