/*
 * Maps each widget request type to its handler; two pairs with the same type make Add throw,
 * failing construction.
 */
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WFReportingHandler
{
    /// <summary>The widget handlers by request type.</summary>
    class AFMap : Dictionary<WebUtilities.WFRequestType, WFCommader.IWFCommander>
    {
        public AFMap(AFPair[] pairs)
        {
            foreach (AFPair pair in pairs)
            {
                Add(pair.First, pair.Second);
            }
        }
    }
}
