/*
 * DictionaryCase holds a URL and a string-to-string parameter map. The constructor creates an
 * empty map, so Param_list is non-null until a caller replaces it.
 */
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class DictionaryCase
    {
        private string url;
        private Dictionary<string, string> param_list;

        public DictionaryCase()
        {
            this.param_list = new Dictionary<string, string>();
        }

        public string Url
        {
            get { return this.url; }
            set { this.url = value; }
        }

        public Dictionary<string, string> Param_list
        {
            get { return this.param_list; }
            set { this.param_list = value; }
        }
    }
}
