/*
 * A string-keyed bag of untyped settings; JumpQueryGenerator reads its inputs from it by fixed key
 * names.
 */
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class JumpInfoParameters
    {
        private Dictionary<string, object> m_keyValuePair;
        public JumpInfoParameters()
        {
            m_keyValuePair = new Dictionary<string, object>();
        }

        /// <summary>
        /// Returns null for a missing key, so a missing key cannot be told apart from one stored
        /// with null. A null key throws ArgumentNullException from the dictionary.
        /// </summary>
        public object GetConfiguration(string key)
        {
            if (m_keyValuePair.ContainsKey(key))
            {
                return m_keyValuePair[key];
            }
            return null;
        }

        /// <summary>
        /// Adds or overwrites, so setting the same key twice keeps the last value.
        /// </summary>
        public void SetConfiguration(string key, object value)
        {
            if (m_keyValuePair.ContainsKey(key))
            {
                m_keyValuePair[key] = value;
            }
            else
            {
                m_keyValuePair.Add(key, value);
            }
        }
    }
}
