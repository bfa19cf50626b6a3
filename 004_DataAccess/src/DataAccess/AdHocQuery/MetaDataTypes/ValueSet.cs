/*
 * ValueSet is a list of ValueInfo id/value pairs. It carries its own id, a generation code, a
 * ValueSetGeneratedType and an optional XmlResourceCategory, and each ValueInfo may carry its own
 * category too. XmlResourceCategory is just two public string fields, both null until set.
 */
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class XmlResourceCategory
    {
        public string m_strTableCategory = null;
        public string m_idMappingCategory = null;
    }

    public class ValueSet : List<ValueInfo>
    {
        /// <summary>
        /// Starts as string.Empty rather than null, unlike the other fields of this class.
        /// </summary>
        private string genCode = string.Empty;
        private string valueSetID;
        private ValueSetGeneratedType genType;
        /// <summary>
        /// Null until assigned; nothing in this class creates one.
        /// </summary>
        private XmlResourceCategory m_ResourceCategory;

        public string ValueSetID
        {
            get { return valueSetID; }
            set { valueSetID = value; }
        }

        public string GenCode
        {
            get { return genCode; }
            set { genCode = value; }
        }

        public ValueSetGeneratedType GenType
        {
            get { return this.genType; }
            set { this.genType = value; }
        }

        public XmlResourceCategory ResourceCategory
        {
            get { return this.m_ResourceCategory; }
            set { this.m_ResourceCategory = value; }
        }
    }

    public class ValueInfo
    {
        private string id;
        private string value;
        private XmlResourceCategory m_ResourceCategory;

        public string ValueID
        {
            get { return id; }
            set { id = value; }
        }

        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        public XmlResourceCategory ResourceCategory
        {
            get { return this.m_ResourceCategory; }
            set { this.m_ResourceCategory = value; }
        }
    }
}
