using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlmeZo.CALLEDOR.Utilities.WFUtility
{
    /// <summary>Writes a widget's JSON answer: its parts by name (tables, data sets, lists, values), or an error code.</summary>
    public class WFJSON
    {
        /// <summary>The outcome of a widget request that has no data to give: {"errcode": code}.</summary>
        public class ActionResult
        {
            public int errcode;

            public ActionResult(int code)
            {
                errcode = code;
            }
        }

        public string ConvertToJSON(ActionResult result)
        {
            return JsonConvert.SerializeObject(result);
        }

        public string SerializeToJSON(Dictionary<string, object> parts)
        {
            return JsonConvert.SerializeObject(parts);
        }

        public string SerializeToJSON(Dictionary<string, object> parts, bool indented, string dateTimeFormat)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            if (!string.IsNullOrEmpty(dateTimeFormat))
            {
                settings.DateFormatString = dateTimeFormat;
            }
            return JsonConvert.SerializeObject(parts, indented ? Formatting.Indented : Formatting.None, settings);
        }
    }
}
