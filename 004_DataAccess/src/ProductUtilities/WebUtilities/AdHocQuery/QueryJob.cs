/*
 * Defines the XML shape of a query job ticket: a QueryJob carrying a DBProfile, a
 * ResultSerializer, XlsExportInfo and a QueryDocSet, and the QueryDoc, Criterion and Parameter
 * types that QueryDocWrapper and CustomViewTable read and write. Since every property is
 * XmlIgnore, only the fields decide the XML, so renaming a field keeps the XML while changing an
 * AttributeName or ElementName changes it. Creating a child in a getter also changes the output:
 * after any read of QueryDoc.WhereClause, for example, an empty WhereClause element is serialized.
 * QueryDoc keeps flags and counts as strings, which QueryDocWrapper parses and formats.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    // The job ticket's own classes, beside the clauses of QueryWizardTemplate.cs and in their style:
    // a public __X field carries the XML, a property X reads it, and element getters create on first use.

    [Serializable, XmlRoot(ElementName="QueryJob", IsNullable=false), XmlType(TypeName="QueryJob")] public class QueryJob
    {
        /// <summary>
        /// The job id is an attribute with no default; XmlSerializer leaves it out of the XML while
        /// it is null.
        /// </summary>
        [XmlAttribute(AttributeName="JobID", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __JobID;

        /// <summary>
        /// IsNullable=false makes a null child be left out rather than written as a nil element;
        /// the DBProfile getter replaces null once code reads it.
        /// </summary>
        [XmlElement(Type=typeof(DBProfile), ElementName="DBProfile", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  DBProfile __DBProfile;

        [XmlElement(Type=typeof(ResultSerializer), ElementName="ResultSerializer", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  ResultSerializer __ResultSerializer;

        [XmlElement(Type=typeof(XlsExportInfo), ElementName="XlsExportInfo", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  XlsExportInfo __XlsExportInfo;

        [XmlElement(Type=typeof(QueryDocSet), ElementName="QueryDocSet", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  QueryDocSet __QueryDocSet;

        /// <summary>
        /// A plain pass-through; unlike the element properties, nothing is created when the id is
        /// null.
        /// </summary>
        [XmlIgnore] public string JobID { get { return __JobID; } set { __JobID = value; } }

        [XmlIgnore] public DBProfile DBProfile
        {
            // Created on first get, so callers may set the connection string at once without a
            // null check.
            get { if (__DBProfile == null) { __DBProfile = new DBProfile(); } return __DBProfile; }
            set { __DBProfile = value; }
        }

        [XmlIgnore] public ResultSerializer ResultSerializer
        {
            // Same create-on-read rule as DBProfile; reading it makes a ResultSerializer element
            // appear in the serialized job.
            get { if (__ResultSerializer == null) { __ResultSerializer = new ResultSerializer(); } return __ResultSerializer; }
            set { __ResultSerializer = value; }
        }

        [XmlIgnore] public XlsExportInfo XlsExportInfo
        {
            get { if (__XlsExportInfo == null) { __XlsExportInfo = new XlsExportInfo(); } return __XlsExportInfo; }
            set { __XlsExportInfo = value; }
        }

        [XmlIgnore] public QueryDocSet QueryDocSet
        {
            // Reading QueryDocSet creates an empty set, so a job serialized after that read always
            // carries the element.
            get { if (__QueryDocSet == null) { __QueryDocSet = new QueryDocSet(); } return __QueryDocSet; }
            set { __QueryDocSet = value; }
        }
    }

    /// <summary>
    /// The database a job runs on, as two attributes: the connection string and the provider name.
    /// </summary>
    [Serializable, XmlType(TypeName="DBProfile")] public class DBProfile
    {
        [XmlAttribute(AttributeName="ConnectionString", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __ConnectionString;

        [XmlAttribute(AttributeName="ProviderName", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __ProviderName;

        [XmlIgnore] public string ConnectionString { get { return __ConnectionString; } set { __ConnectionString = value; } }

        [XmlIgnore] public string ProviderName { get { return __ProviderName; } set { __ProviderName = value; } }
    }

    /// <summary>
    /// One query as the XML carries it; QueryDocWrapper gives typed access to it and stores every
    /// change here, so a serialized job keeps all but the wrapper's NewInstace flag.
    /// </summary>
    [Serializable, XmlType(TypeName="QueryDoc")] public class QueryDoc
    {
        [XmlAttribute(AttributeName="Name", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __Name;

        [XmlAttribute(AttributeName="Guid", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __Guid;

        [XmlAttribute(AttributeName="UserGuid", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __UserGuid;

        [XmlAttribute(AttributeName="ViewID", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __ViewID;

        /// <summary>
        /// Holds an enum name such as AtomView or FunctionView; QueryDocWrapper.ViewType parses it
        /// with Enum.Parse, so a null or unknown name throws there.
        /// </summary>
        [XmlAttribute(AttributeName="ViewType", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __ViewType;

        [XmlAttribute(AttributeName="ReferenceKey", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __ReferenceKey;

        /// <summary>
        /// Holds bool.ToString() text; the wrapper counts only the exact text True as true, so a
        /// missing attribute reads as false.
        /// </summary>
        [XmlAttribute(AttributeName="OnlyCALLEDORSelected", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __OnlyCALLEDORSelected;

        /// <summary>
        /// Kept as text; the wrapper reads a missing value as an empty string, not zero.
        /// </summary>
        [XmlAttribute(AttributeName="WFQueryCount", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __WFQueryCount;

        [XmlAttribute(AttributeName="ResultType", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __ResultType;

        [XmlElement(Type=typeof(SelectClause), ElementName="SelectClause", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  SelectClause __SelectClause;

        [XmlElement(Type=typeof(WhereClause), ElementName="WhereClause", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  WhereClause __WhereClause;

        [XmlElement(Type=typeof(ParameterClause), ElementName="ParameterClause", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  ParameterClause __ParameterClause;

        [XmlElement(Type=typeof(GroupByClause), ElementName="GroupByClause", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  GroupByClause __GroupByClause;

        [XmlElement(Type=typeof(OrderByClause), ElementName="OrderByClause", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  OrderByClause __OrderByClause;

        /// <summary>
        /// Because XmlElement sits on a List, each brace is written as its own CriteriaBrace
        /// element directly under QueryDoc, with no wrapping list element.
        /// </summary>
        [XmlElement(Type=typeof(CriteriaBrace), ElementName="CriteriaBrace", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  List<CriteriaBrace> __CriteriaBraceList;

        [XmlIgnore] public string Name { get { return __Name; } set { __Name = value; } }
        [XmlIgnore] public string Guid { get { return __Guid; } set { __Guid = value; } }
        [XmlIgnore] public string UserGuid { get { return __UserGuid; } set { __UserGuid = value; } }
        [XmlIgnore] public string ViewID { get { return __ViewID; } set { __ViewID = value; } }
        [XmlIgnore] public string ViewType { get { return __ViewType; } set { __ViewType = value; } }
        [XmlIgnore] public string ReferenceKey { get { return __ReferenceKey; } set { __ReferenceKey = value; } }
        [XmlIgnore] public string OnlyCALLEDORSelected { get { return __OnlyCALLEDORSelected; } set { __OnlyCALLEDORSelected = value; } }
        [XmlIgnore] public string WFQueryCount { get { return __WFQueryCount; } set { __WFQueryCount = value; } }
        [XmlIgnore] public string ResultType { get { return __ResultType; } set { __ResultType = value; } }

        [XmlIgnore] public SelectClause SelectClause
        {
            get { if (__SelectClause == null) { __SelectClause = new SelectClause(); } return __SelectClause; }
            set { __SelectClause = value; }
        }

        [XmlIgnore] public WhereClause WhereClause
        {
            // Created on first get, so AddCriterion and QueryDocTransformer can reach the criteria
            // without a null check.
            get { if (__WhereClause == null) { __WhereClause = new WhereClause(); } return __WhereClause; }
            set { __WhereClause = value; }
        }

        [XmlIgnore] public ParameterClause ParameterClause
        {
            get { if (__ParameterClause == null) { __ParameterClause = new ParameterClause(); } return __ParameterClause; }
            set { __ParameterClause = value; }
        }

        [XmlIgnore] public GroupByClause GroupByClause
        {
            get { if (__GroupByClause == null) { __GroupByClause = new GroupByClause(); } return __GroupByClause; }
            set { __GroupByClause = value; }
        }

        [XmlIgnore] public OrderByClause OrderByClause
        {
            get { if (__OrderByClause == null) { __OrderByClause = new OrderByClause(); } return __OrderByClause; }
            set { __OrderByClause = value; }
        }

        [XmlIgnore] public List<CriteriaBrace> CriteriaBraceList
        {
            // Created empty on first get, so BraceList in the wrapper never returns null.
            get { if (__CriteriaBraceList == null) { __CriteriaBraceList = new List<CriteriaBrace>(); } return __CriteriaBraceList; }
            set { __CriteriaBraceList = value; }
        }
    }

    /// <summary>
    /// One condition of a where clause: field, operator, encoded value and type strings, which
    /// CustomViewTable stores column for column.
    /// </summary>
    [Serializable, XmlType(TypeName="Criterion")] public class Criterion
    {
        [XmlAttribute(AttributeName="Guid", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __Guid;

        [XmlAttribute(AttributeName="FieldID", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __FieldID;

        [XmlAttribute(AttributeName="OperatorID", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __OperatorID;

        /// <summary>
        /// The values are held only in encoded form; SetValue and GetValues convert through
        /// QueryCriteriaValueCodec, and encodedValue exposes the raw text.
        /// </summary>
        [XmlAttribute(AttributeName="Value", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __Value;

        [XmlAttribute(AttributeName="FieldType", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __FieldType;

        [XmlAttribute(AttributeName="CriterionType", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __CriterionType;

        [XmlAttribute(AttributeName="MatchCondition", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __MatchCondition;

        [XmlIgnore] public string Guid { get { return __Guid; } set { __Guid = value; } }
        /// <summary>
        /// The property is spelled FieldId while field and attribute use FieldID; the XML uses the
        /// attribute's spelling.
        /// </summary>
        [XmlIgnore] public string FieldId { get { return __FieldID; } set { __FieldID = value; } }
        [XmlIgnore] public string OperatorID { get { return __OperatorID; } set { __OperatorID = value; } }
        /// <summary>
        /// QueryDocTransformer compares and rewrites this text against FieldType enum names, for
        /// example turning an EntityGuid criterion into a Collection criterion.
        /// </summary>
        [XmlIgnore] public string FieldType { get { return __FieldType; } set { __FieldType = value; } }
        [XmlIgnore] public string CriterionType { get { return __CriterionType; } set { __CriterionType = value; } }
        [XmlIgnore] public string MatchCondition { get { return __MatchCondition; } set { __MatchCondition = value; } }

        /// <summary>The values as QueryCriteriaValueCodec writes them.</summary>
        [XmlIgnore] public string encodedValue { get { return __Value; } set { __Value = value; } }

        /// <summary>
        /// Replaces all values at once; with no arguments an empty array is encoded.
        /// </summary>
        public void SetValue(params string[] values)
        {
            __Value = QueryCriteriaValueCodec.Encode(values);
        }

        public string[] GetValues()
        {
            // A null value is decoded from the fixed text ";" instead, so Decode is never handed
            // null; QueryDocTransformer then reads the array's Length and items.
            return QueryCriteriaValueCodec.Decode(__Value ?? ";");
        }
    }

    /// <summary>
    /// A named argument of an inline table function view; QueryDocWrapper.AddParameter fills it
    /// either with a value or with an empty value and DefaultValue true.
    /// </summary>
    [Serializable, XmlType(TypeName="Parameter")] public class Parameter
    {
        [XmlAttribute(AttributeName="name", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __name;

        [XmlAttribute(AttributeName="Value", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __Value;

        /// <summary>
        /// With no DataType the bool is written as true or false, and false is written too, as a
        /// bool field has no null to leave out.
        /// </summary>
        [XmlAttribute(AttributeName="DefaultValue")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  bool __DefaultValue;

        [XmlIgnore] public string name { get { return __name; } set { __name = value; } }
        [XmlIgnore] public string Value { get { return __Value; } set { __Value = value; } }
        [XmlIgnore] public bool DefaultValue { get { return __DefaultValue; } set { __DefaultValue = value; } }
    }
}
