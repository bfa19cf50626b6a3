/*
 * Top-level parsing rules: no group end tag is valid here, and running out of input is normal
 * completion.
 */
namespace AlmeZo.CALLEDOR.MCP
{
    class RootContext : ParsingContext
    {

        #region Constructors

        public RootContext()
        {
        }
        #endregion Constructors

        #region Public methods

        #region ParsingHandler Members

        public bool IsValidGroupEndTag(int groupId, Message msg)
        {
            // Because this returns false, a stray GroupEnd at top level makes the parser raise
            // IllFormatException.
            return false;
        }

        public void OnEndOfStream()
        {
        }

        #endregion ParsingHandler Members
        #endregion Public methods
    }
}
