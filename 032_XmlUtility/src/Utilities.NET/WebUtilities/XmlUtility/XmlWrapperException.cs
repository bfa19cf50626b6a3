/*
 * Exception for the XML wrappers that hands only a message to UtilityException.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    public class XmlWrapperException : UtilityException
    {
        public XmlWrapperException(string message) : base(message) { }
    }
}
