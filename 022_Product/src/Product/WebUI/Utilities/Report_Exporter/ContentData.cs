/*
 * Base holder for one piece of report content, such as a chart or static text. It carries the
 * fields every kind shares: content type, an XML style document, title, date range, counts of
 * series and category fields, a has-data flag and an error message. Subclasses set the content
 * type in their constructors and add their own payload. The title and error message start empty,
 * and the has-data flag starts true.
 */
using System;
using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    public class ContentData
    {
        protected ContentType m_CType;
        protected XmlDocument m_Style;
        protected string m_Title = string.Empty;
        protected DateTime m_DateFrom;
        protected DateTime m_DateTo;
        protected int m_SeriesFieldCount;
        protected int m_CategoryFieldCount;
        protected bool hasData = true;
        protected string m_EroorMessage = string.Empty;
        public ContentData(){}

        public string Title
        {
            get { return m_Title; }
            set { m_Title = value; }
        }

        public ContentType Type
        {
            get { return m_CType; }
            set { m_CType = value; }
        }

        public XmlDocument Style
        {
            get { return m_Style; }
            set { m_Style = value; }
        }

        public DateTime DateFrom
        {
            get { return m_DateFrom; }
            set { m_DateFrom = value; }
        }

        public DateTime DateTo
        {
            get { return m_DateTo; }
            set { m_DateTo = value; }
        }

        public int NumOfSeriesFields
        {
            get { return m_SeriesFieldCount; }
            set { m_SeriesFieldCount = value; }
        }

        public int NumOfCategoryFields
        {
            get { return m_CategoryFieldCount; }
            set { m_CategoryFieldCount = value; }
        }

        /// <summary>
        /// Virtual, so a subclass can work out whether it has data instead of relying on the stored
        /// flag.
        /// </summary>
        public virtual bool HasData
        {
            get { return hasData; }
            set { hasData = value; }
        }

        public string EroorMessage
        {
            get { return m_EroorMessage; }
            set { m_EroorMessage = value; }
        }
    }
}
