// Stand-in for Microsoft's Anti-XSS library (not served by any registry here): the two encoders
// that CALLEDOR calls. Safe characters pass; every other one becomes a numeric character reference.
using System.Text;

namespace Microsoft.Security.Application
{
    public static class AntiXss
    {
        /// <summary>Text for an XML element: letters, digits, space and . , - _ pass.</summary>
        public static string XmlEncode(string input)
        {
            return Encode(input, true);
        }

        /// <summary>Text for an XML attribute value: as XmlEncode, and the space is encoded too.</summary>
        public static string XmlAttributeEncode(string input)
        {
            return Encode(input, false);
        }

        private static string Encode(string input, bool spaceIsSafe)
        {
            if (input == null) return null;
            StringBuilder sb = new StringBuilder(input.Length);
            foreach (char c in input)
            {
                if (char.IsLetterOrDigit(c) || c == '.' || c == ',' || c == '-' || c == '_' || (spaceIsSafe && c == ' '))
                    sb.Append(c);
                else
                    sb.Append("&#").Append((int)c).Append(';');
            }
            return sb.ToString();
        }
    }
}
