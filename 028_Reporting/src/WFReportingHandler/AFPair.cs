/*
 * Pairs a WFRequestType with an IWFCommander through the Pair base.
 */
using AlmeZo.CALLEDOR.LogProcessor;

namespace AlmeZo.CALLEDOR.Utilities.WFReportingHandler {
    class AFPair : Pair<WebUtilities.WFRequestType, WFCommader.IWFCommander>
    {
        public AFPair(WebUtilities.WFRequestType A, WFCommader.IWFCommander I)
            : base(A, I)
        {
        }
    }
}
