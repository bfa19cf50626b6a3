/*
 * Holds Template, Range and TemplatePath strings as XML attributes for XmlSerializer. The
 * underscored public fields are the serialized storage, and the plain properties pass straight
 * through to them.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
	using System;
	using System.Xml;
    using System.Xml.Serialization;
    using System.ComponentModel;

	/// <summary>
	/// Summary description for XlsExportInfo.
	/// </summary>
	[Serializable()]
    [XmlType("XlsExportInfo")]
    public class XlsExportInfo
	{
        /// <summary>
        /// EditorBrowsable Advanced hides these storage fields from default member lists while
        /// keeping them public, which XmlSerializer requires for fields it writes.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [XmlAttribute("Template", DataType = "string")]
        public string __Template;


        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [XmlAttribute("Range", DataType = "string")]
        public string __Range;

        [XmlAttribute("TemplatePath", DataType = "string")]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public string __TemplatePath;

        /// <summary>
        /// XmlIgnore keeps each property from duplicating its field in the XML output.
        /// </summary>
        [XmlIgnore()]
        public string Template
        {
            get
            {
                return __Template;
            }
            set
            {
                __Template = value;
            }
        }

        [XmlIgnore()]
        public string Range
        {
            get
            {
                return __Range;
            }
            set
            {
                __Range = value;
            }
        }

        [XmlIgnore()]
        public string TemplatePath
        {
            get
            {
                return __TemplatePath;
            }
            set
            {
                __TemplatePath = value;
            }
        }
	}
}
