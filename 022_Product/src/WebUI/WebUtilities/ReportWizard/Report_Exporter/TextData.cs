/*
 * Report content that carries a plain text message and marks its own type as static text.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    public class TextData : ContentData
    {
        public TextData() { m_CType = ContentType.StaticText; }

        private string m_Msg = string.Empty;

        public string Message
        {
            get { return m_Msg; }
            set { m_Msg = value; }
        }
    }
}
