using AlmeZo.CALLEDOR.Utilities.Configuration;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// The units of a template with the data that ReportDataCollector stored for them: the unit of priority p reads
    /// "&lt;result folder&gt;&lt;template id&gt;_doc_&lt;p - 1&gt;.xml".
    /// </summary>
    public class ReportContentFactory
    {
        private readonly Template m_Template;
        private readonly string m_TemplateId;
        private readonly string m_ResultDir;

        public ReportContentFactory(IConnectionString connStr, string templateId, string resultDir)
        {
            m_Template = new TemplateWrapper(connStr).GetTemplate(templateId);
            m_TemplateId = templateId;
            m_ResultDir = resultDir;
        }

        public int TotalUnitCount
        {
            get { return m_Template.UnitCount; }
        }

        public ContentUnit UnitAt(string priority)
        {
            return m_Template.GetUnitAt(int.Parse(priority));
        }

        public ContentData GetContentData(string priority)
        {
            string docPath = m_ResultDir + m_TemplateId + "_doc_" + (int.Parse(priority) - 1) + ".xml";
            return new ContentReader(docPath, UnitAt(priority)).MyContentData;
        }
    }
}
