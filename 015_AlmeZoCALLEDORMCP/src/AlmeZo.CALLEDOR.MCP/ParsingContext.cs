/*
 * Per-level parser rules: which group end tag closes the level, and what running out of input
 * means.
 */
namespace AlmeZo.CALLEDOR.MCP
{
    interface ParsingContext
    {
        bool IsValidGroupEndTag(int groupId, Message msg);
        void OnEndOfStream();
    }
}
