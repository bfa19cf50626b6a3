/*
 * Holds one log item's type number, name and table text as public fields.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    public class LogItem
    {
        public int m_type;
        public string m_name;
        public string m_tables;
    }
}
