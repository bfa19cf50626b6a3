/*
 * Stores arbitrary configuration objects by string key. Setting an existing key overwrites its
 * value, and reading a missing key returns null.
 */
using System;
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class AdHocQueryConfigurationWrapper
    {
        private Dictionary<string, Object> m_keyValuePair;

        public AdHocQueryConfigurationWrapper()
        {
            m_keyValuePair = new Dictionary<string, object>();
        }

        public Object GetConfiguration(string key)
        {
            if (m_keyValuePair.ContainsKey(key))
                return m_keyValuePair[key];

            // A key stored with a null value also returns null, so the two cases look the same to
            // callers.
            return null;
        }

        public void SetConfiguration(string key, Object value)
        {
            if (m_keyValuePair.ContainsKey(key))
                m_keyValuePair[key] = value;
            else
                m_keyValuePair.Add(key, value);
        }
    }
}
