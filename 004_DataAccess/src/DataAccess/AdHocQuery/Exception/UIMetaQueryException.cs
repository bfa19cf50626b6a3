/*
 * Message-only exception derived from XmlWrapperException, so any handler that catches that base
 * type also catches this one.
 */
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class UIMetaQueryException : XmlWrapperException
    {
        public UIMetaQueryException(string message) : base(message) { }
    }
}
