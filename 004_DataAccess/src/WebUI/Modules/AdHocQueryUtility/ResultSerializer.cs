/*
 * Holds four string settings of a result serializer in a form that XmlSerializer maps to the
 * attributes Type, FilePath, ClassName and LibPath. The public double-underscore fields carry the
 * XML attributes, and each same-named property only reads and writes its field.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    using System;
    using System.Xml;
    using System.Xml.Serialization;
    using System.ComponentModel;

    /// <summary>
    /// Summary description for ResultSerializer.
    /// </summary>
    [Serializable()]
    [XmlType("ResultSerializer")]
    public class ResultSerializer
    {
        /// <summary>
        /// A null field is left out of the XML, while an empty string is written as an empty
        /// attribute.
        /// </summary>
        [XmlAttribute("Type", DataType = "string")]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public string __Type;

        [XmlAttribute("FilePath", DataType = "string")]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public string __FilePath;

        [XmlAttribute("ClassName", DataType = "string")]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public string __ClassName;

        [XmlAttribute("LibPath", DataType = "string")]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public string __LibPath;

        /// <summary>
        /// XmlIgnore stops the property from being written as a second element next to its field's
        /// attribute.
        /// </summary>
        [XmlIgnore()]
        public string Type
        {
            get
            {
                return __Type;
            }
            set
            {
                __Type = value;
            }
        }

        [XmlIgnore()]
        public string FilePath
        {
            get
            {
                return __FilePath;
            }
            set
            {
                __FilePath = value;
            }
        }

        [XmlIgnore()]
        public string ClassName
        {
            get
            {
                return __ClassName;
            }
            set
            {
                __ClassName = value;
            }
        }

        [XmlIgnore()]
        public string LibPath
        {
            get
            {
                return __LibPath;
            }
            set
            {
                __LibPath = value;
            }
        }
    }
}
