using AlmeZo.CALLEDOR.Utilities.XmlUtility;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class UIMetaQueryException : XmlWrapperException
    {
        public UIMetaQueryException(string message) : base(message) { }
    }
}
