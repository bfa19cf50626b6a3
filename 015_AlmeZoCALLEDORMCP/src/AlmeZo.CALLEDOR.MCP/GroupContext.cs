/*
 * Parsing state for one open group. It accepts only a closing tag whose id matches the id of the
 * group start that created it, and it reports a missing closing tag when input runs out.
 */
namespace AlmeZo.CALLEDOR.MCP
{
    class GroupContext : ParsingContext
    {
        #region Constructors

        public GroupContext(int groupId)
        {
            m_groupId = groupId;
        }
        #endregion Constructors

        #region Public methods

        #region ParsingHandler Members

        public bool IsValidGroupEndTag(int groupId, Message msg)
        {
            return groupId == m_groupId;
        }

        /// <exception cref="IllFormatException">The group is not in proper format: missing the group ending tag.</exception>
        public void OnEndOfStream()
        {
            // Reached when the buffer ends while this group is still the innermost open level,
            // e.g. a start tag with id 5 and no end tag with id 5.
            throw new IllFormatException(string.Format("Group closing tag, id={0}, is not found.", m_groupId));
        }

        #endregion ParsingHandler Members
        #endregion Public methods

        #region Private fields

        private readonly int m_groupId;
        #endregion Private fields
    }
}
