/*
 * Describes an ad hoc query as objects that XmlSerializer maps to and from XML, plus a codec that
 * packs several strings into one. The serializable classes keep their XML data in public
 * double-underscore fields that carry the serialization attributes. Same-named properties marked
 * XmlIgnore give code access to that data without changing the XML. QueryDocSet, SelectClause,
 * WhereClause and ParameterClause each wrap one typed collection, create it on first access, and
 * forward enumeration, Add, indexing, Count, Clear and Remove to it. NewDataSet is the XML root
 * and holds one QueryJob. QueryCriteriaValueCodec turns a string array into a length header and a
 * comma-joined body, then splits it back by those lengths.
 */
using System;
using AdHocQueryUtility.NET;
using System.Web;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Security;
using System.Xml.Serialization;
using System.Web.UI.WebControls;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// Holds QueryDoc entries. In XML they appear as repeated QueryDoc elements directly under this
    /// element, with no wrapper element, because the collection field carries XmlElement.
    /// </summary>
    [Serializable, XmlType(TypeName="QueryDocSet")] public class QueryDocSet
    {
        /// <summary>
        /// Serialized storage behind the QueryDocCollection property. While it is null, the
        /// serializer writes no QueryDoc elements for it.
        /// </summary>
        [System.Xml.Serialization.XmlElement(Type=typeof(QueryDoc), ElementName="QueryDoc", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  QueryDocCollection __QueryDocCollection;

        /// <summary>
        /// DispId -4 is the COM DISPID_NEWENUM slot, so COM callers can enumerate the set. The
        /// enumerator comes from the lazily created collection, so an untouched set yields nothing
        /// instead of failing.
        /// </summary>
        [System.Runtime.InteropServices.DispId(-4)] 
        public IEnumerator GetEnumerator ()
        {
		    return this.QueryDocCollection.GetEnumerator();
        }

        /// <summary>
        /// Goes through the QueryDocCollection property, so the first Add creates the collection.
        /// It returns whatever the collection's Add returns.
        /// </summary>
        public  QueryDoc Add (QueryDoc obj)
        {
			return this.QueryDocCollection.Add(obj);
        }

        [XmlIgnore] public  QueryDoc this[int index]
        {
            get
            {
			    return this.QueryDocCollection[index];
            }
        }

        [XmlIgnore] public  int Count
        {
            get
            {
			    return this.QueryDocCollection.Count;
            }
        }

        public  void Clear ()
        {
		    this.QueryDocCollection.Clear();
        }


        
        /// <summary>
        /// Fetches the element at index, then asks the collection to remove that object by value
        /// rather than by position, and hands the removed object back.
        /// </summary>
        public  QueryDoc Remove (int index)
        {
            QueryDoc Result = this.QueryDocCollection [index];
            this.QueryDocCollection.Remove (Result);
            return Result;
        }

        /// <summary>
        /// Casts the collection to ArrayList at run time and uses its object-based Remove, so any
        /// object can be passed. The property read still creates the collection first if the field
        /// is null.
        /// </summary>
        public  void Remove (object obj)
        {
            ((ArrayList)QueryDocCollection).Remove (obj);
        }

        /// <summary>
        /// Lazy accessor: a null backing field is replaced by an empty collection on read, so
        /// callers never get null here. The setter accepts null, which the next read turns into a
        /// fresh empty collection.
        /// </summary>
        [XmlIgnore] public QueryDocCollection QueryDocCollection
        {
            get
            {
                if (__QueryDocCollection == null) { __QueryDocCollection = new QueryDocCollection(); }
                return __QueryDocCollection;
            }
            set
            {
                __QueryDocCollection = value;
            }
        }
    }

    /// <summary>
    /// Select list of a query. Distinct and TopN are kept as raw strings in XML attributes, and the
    /// selected fields are repeated SelectField elements.
    /// </summary>
    [Serializable, XmlType(TypeName="SelectClause")] public class SelectClause
    {
        [XmlAttribute(AttributeName="Distinct", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __Distinct;

        [XmlAttribute(AttributeName="TopN", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __TopN;

        [System.Xml.Serialization.XmlElement(Type=typeof(SelectField), ElementName="SelectField", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  SelectFieldCollection __SelectFieldCollection;

        [System.Runtime.InteropServices.DispId(-4)] 
        public IEnumerator GetEnumerator ()
        {
		    return this.SelectFieldCollection.GetEnumerator();
        }

        public  SelectField Add (SelectField obj)
        {
			return this.SelectFieldCollection.Add(obj);
        }

        [XmlIgnore] public  SelectField this[int index]
        {
            get
            {
			    return this.SelectFieldCollection[index];
            }
        }

        [XmlIgnore] public  int Count
        {
            get
            {
			    return this.SelectFieldCollection.Count;
            }
        }

        public  void Clear ()
        {
		    this.SelectFieldCollection.Clear();
        }


        
        public  SelectField Remove (int index)
        {
            SelectField Result = this.SelectFieldCollection [index];
            this.SelectFieldCollection.Remove (Result);
            return Result;
        }

        public  void Remove (object obj)
        {
            ((ArrayList)SelectFieldCollection).Remove (obj);
        }

        /// <summary>
        /// Passed through unchanged; nothing here parses or checks the string.
        /// </summary>
        [XmlIgnore] public string Distinct
        {
            get
            {
                return __Distinct;
            }
            set
            {
                __Distinct = value;
            }
        }

        [XmlIgnore] public string TopN
        {
            get
            {
                return __TopN;
            }
            set
            {
                __TopN = value;
            }
        }

        /// <summary>
        /// Created on first read, so Count is 0 and enumeration is empty for a clause that never
        /// had fields added.
        /// </summary>
        [XmlIgnore] public SelectFieldCollection SelectFieldCollection
        {
            get
            {
                if (__SelectFieldCollection == null) { __SelectFieldCollection = new SelectFieldCollection(); }
                return __SelectFieldCollection;
            }
            set
            {
                __SelectFieldCollection = value;
            }
        }
    }

    /// <summary>
    /// One selected column. All four values are plain string attributes, and an attribute left null
    /// is left out of the XML.
    /// </summary>
    [Serializable, XmlType(TypeName="SelectField")] public class SelectField
    {
        [XmlAttribute(AttributeName="FieldID", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __FieldID;

        [XmlAttribute(AttributeName="FunctorID", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __FunctorID;

        [XmlAttribute(AttributeName="AliasName", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __AliasName;

        [XmlAttribute(AttributeName="FixedValue", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __FixedValue;

        [XmlIgnore] public string FieldID
        {
            get
            {
                return __FieldID;
            }
            set
            {
                __FieldID = value;
            }
        }

        [XmlIgnore] public string FunctorID
        {
            get
            {
                return __FunctorID;
            }
            set
            {
                __FunctorID = value;
            }
        }

        [XmlIgnore] public string AliasName
        {
            get
            {
                return __AliasName;
            }
            set
            {
                __AliasName = value;
            }
        }

        [XmlIgnore] public string FixedValue
        {
            get
            {
                return __FixedValue;
            }
            set
            {
                __FixedValue = value;
            }
        }
    }

    /// <summary>
    /// Filter part of a query, holding Criterion items as repeated Criterion elements. It keeps no
    /// logic of its own beyond forwarding to the collection.
    /// </summary>
    [Serializable, XmlType(TypeName="WhereClause")] public class WhereClause
    {
        [System.Xml.Serialization.XmlElement(Type=typeof(Criterion), ElementName="Criterion", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  CriterionCollection __CriterionCollection;

        [System.Runtime.InteropServices.DispId(-4)] 
        public IEnumerator GetEnumerator ()
        {
		    return this.CriterionCollection.GetEnumerator();
        }

        public  Criterion Add (Criterion obj)
        {
			return this.CriterionCollection.Add(obj);
        }

        [XmlIgnore] public  Criterion this[int index]
        {
            get
            {
			    return this.CriterionCollection[index];
            }
        }

        [XmlIgnore] public  int Count
        {
            get
            {
			    return this.CriterionCollection.Count;
            }
        }

        public  void Clear ()
        {
		    this.CriterionCollection.Clear();
        }


        
        public  Criterion Remove (int index)
        {
            Criterion Result = this.CriterionCollection [index];
            this.CriterionCollection.Remove (Result);
            return Result;
        }

        public  void Remove (object obj)
        {
            ((ArrayList)CriterionCollection).Remove (obj);
        }

        [XmlIgnore] public CriterionCollection CriterionCollection
        {
            get
            {
                if (__CriterionCollection == null) { __CriterionCollection = new CriterionCollection(); }
                return __CriterionCollection;
            }
            set
            {
                __CriterionCollection = value;
            }
        }
    }

    /// <summary>
    /// The XML type name comes from the attribute text, not the class name, and the serializer uses
    /// that spelling wherever a type name appears.
    /// </summary>
    [Serializable, XmlType(TypeName="ParatemterClause")] public class ParameterClause
    {
        [System.Xml.Serialization.XmlElement(Type=typeof(Parameter), ElementName="Parameter", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  ParameterCollection __ParameterCollection;

        [System.Runtime.InteropServices.DispId(-4)] 
        public IEnumerator GetEnumerator ()
        {
		    return this.ParameterCollection.GetEnumerator();
        }

        public  Parameter Add (Parameter obj)
        {
			return this.ParameterCollection.Add(obj);
        }

        [XmlIgnore] public  Parameter this[int index]
        {
            get
            {
			    return this.ParameterCollection[index];
            }
        }

        [XmlIgnore] public  int Count
        {
            get
            {
			    return this.ParameterCollection.Count;
            }
        }

        public  void Clear ()
        {
		    this.ParameterCollection.Clear();
        }


        
        public  Parameter Remove (int index)
        {
            Parameter Result = this.ParameterCollection [index];
            this.ParameterCollection.Remove (Result);
            return Result;
        }

        public  void Remove (object obj)
        {
            ((ArrayList)ParameterCollection).Remove (obj);
        }

        [XmlIgnore] public ParameterCollection ParameterCollection
        {
            get
            {
                if (__ParameterCollection == null) { __ParameterCollection = new ParameterCollection(); }
                return __ParameterCollection;
            }
            set
            {
                __ParameterCollection = value;
            }
        }
    }

    /// <summary>
    /// Stores the grouping as one unparsed string in the value attribute.
    /// </summary>
    [Serializable, XmlType(TypeName="GroupByClause")] public class GroupByClause
    {
        [XmlAttribute(AttributeName="value", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __value;

        [XmlIgnore] public string value
        {
            get
            {
                return __value;
            }
            set
            {
                // Inside the setter, value is the implicit setter parameter, not this property, so
                // this line stores the incoming string in the field.
                __value = value;
            }
        }
    }

    /// <summary>
    /// Stores the ordering as one unparsed string in the value attribute, the same shape as
    /// GroupByClause.
    /// </summary>
    [Serializable, XmlType(TypeName="OrderByClause")] public class OrderByClause
    {
        [XmlAttribute(AttributeName="value", DataType="string")][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  string __value;

        [XmlIgnore] public string value
        {
            get
            {
                return __value;
            }
            set
            {
                __value = value;
            }
        }
    }

    /// <summary>
    /// Root element of the serialized document. Reading QueryJob always yields an object, created
    /// empty if none was loaded or set.
    /// </summary>
    [Serializable, XmlRoot(ElementName="NewDataSet", IsNullable=false)] public class NewDataSet
    {
        [System.Xml.Serialization.XmlElement(Type=typeof(QueryJob), ElementName="QueryJob", IsNullable=false)][EditorBrowsable(EditorBrowsableState.Advanced)]
        public  QueryJob __QueryJob;

        [XmlIgnore] public QueryJob QueryJob
        {
            get
            {
                if (__QueryJob == null) { __QueryJob = new QueryJob(); }
                return __QueryJob;
            }
            set
            {
                __QueryJob = value;
            }
        }
    }

    /// <summary>
    /// Encodes multiple strings into one string and decodes
    /// such a string back into its parts.
    /// </summary>
    public class QueryCriteriaValueCodec
    {
        /// <summary>
        /// Ends the length header. Decode looks for the first semicolon, and the header before it
        /// holds only digits and commas.
        /// </summary>
        private const string DELIMITER_SEMICOLON = ";";
        private const string DELIMITER_COMMA = ",";

        /// <summary>
        /// Encodes a single string value.
        /// </summary>
        /// <param name="value">A string value to be encoded</param>
        /// <returns>A string representing the encoded value</returns>
        public static string Encode(string value)
        {
            // Wrapping the single value in a one-element array gives the same format. For example,
            // "abc" becomes "3;abc" and null becomes "0;".
            List<string> tmpList = new List<string>();
            tmpList.Add(value);
            return Encode(tmpList.ToArray());
        }

        /// <summary>
        /// Encodes an array of string values into one string. 
        /// </summary>
        /// <param name="values">An array of string values to be encoded</param>
        /// <returns>A string representing the encoded value</returns>
        public static string Encode(string[] values)
        {
            // Builds two parallel comma lists, one of lengths and one of values. For example,
            // {"ab", null, "c,d"} gives "2,0,3" and "ab,,c,d", joined as "2,0,3;ab,,c,d". Commas
            // inside values are allowed because Decode cuts by length, not by delimiter.
            string lengthPart = string.Empty;
            string variablePart = string.Empty;

            for (int i = 0; i < values.Length; i++)
            {
                // A comma goes before every entry except the first, in both parts. After the
                // semicolon, each value therefore has exactly one separator in front of it.
                if (i != 0)
                {
                    lengthPart += DELIMITER_COMMA;
                    variablePart += DELIMITER_COMMA;
                }
                if (values[i] != null)
                {
                    lengthPart += values[i].Length.ToString();
                    variablePart += values[i];
                }
                else
                {
                    // Null is written as length 0 with no text, so it decodes back as an empty
                    // string, not null.
                    lengthPart += "0";
                    variablePart += "";

                }
            }

            // An empty array gives just ";". A null array throws at values.Length.
            return lengthPart + DELIMITER_SEMICOLON + variablePart;
        }

        /// <summary>
        /// Decodes a string produced by Encode.
        /// </summary>
        /// <param name="code">A string in the encoded format</param>
        /// <returns>An array of decoded strings</returns>
        public static string[] Decode(string code)
        {
            List<string> resultList = new List<string>();

            // A null code throws here. Without a semicolon, index is -1 and the Substring below
            // throws.
            int index = code.IndexOf(DELIMITER_SEMICOLON);

            string lengthPart = code.Substring(0, index);
            // The body keeps the semicolon as its first character. Every value in the body, the
            // first included, is then preceded by exactly one separator that stringDecoder skips.
            string variablePart = code.Substring(index, code.Length - index);

            // An empty header, as from the input ";", yields an empty array.
            if (lengthPart != string.Empty)
            {
                string[] makeSure = lengthPart.Split(new char[] { Convert.ToChar(DELIMITER_COMMA) });
                for (int i = 0; i < makeSure.Length; i++)
                {
                    // Empty header entries, as in "2,,3", are skipped. A non-numeric entry makes
                    // int.Parse throw.
                    if (makeSure[i] != string.Empty)
                    {
                        int length = int.Parse(makeSure[i]);
                        
                        // stringDecoder consumes the front of variablePart, so values must be
                        // taken in header order.
                        string resultValue = stringDecoder(length, ref variablePart);
                        resultList.Add(resultValue);
                    }

                }
            }
            return resultList.ToArray();
        }

        /// <summary>
        /// Drops the one separator at the front of variablePart, returns the next len characters
        /// and shortens variablePart to what follows. Tracing "2,0,3;ab,,c,d": the body ";ab,,c,d"
        /// gives "ab" leaving ",,c,d", then "" leaving ",c,d", then "c,d" leaving "".
        /// </summary>
        private static string stringDecoder(int len, ref string variablePart)
        {
            string result;
            // Once the body is used up, any further header entries decode as empty strings.
            if (variablePart.Length == 0)
                result = string.Empty;
            else if (variablePart.Length <= len + 1)
            {
                // If the rest is no longer than the separator plus len, all of it is taken. A
                // short body therefore gives a value shorter than len instead of throwing.
                result = variablePart.Substring(1);
                variablePart = "";
            }
            else
            {
                result = variablePart.Substring(1, len);
                // The new body starts at the separator before the next value, which the next call
                // skips.
                variablePart = variablePart.Substring(len + 1, (variablePart.Length) - (len + 1));
            }
            return result;
        }
    }
}
