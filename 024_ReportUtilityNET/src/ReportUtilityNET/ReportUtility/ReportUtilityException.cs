/*
 * Declares three exception types that only pass a message to their bases: one for report utility
 * errors, and two XML-wrapper exceptions for templates and template-profile queries.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    public class ReportUtilityException : global::UtilityException
    {
        public ReportUtilityException(string message) : base(message)
        { }        
    }

    public class ReportTemplateException : XmlUtility.XmlWrapperException
    {
        public ReportTemplateException(string message) : base(message)
        { }
    }

    public class TemplateProfileQueryException : XmlUtility.XmlWrapperException
    {
        public TemplateProfileQueryException(string message) : base(message)
        { }
    }
}
