/*
 * Serves the threat distribution trail widget. It parses the TOPX count and tree selection from
 * the request and reads an optional threat name. It then asks WFReporting for a trail over the
 * given DayRange up to CurrentTime.
 */
using System;
using System.Web;
using System.Web.Profile;
using AlmeZo.CALLEDOR.Utilities.Reporting;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
namespace AlmeZo.CALLEDOR.Utilities.WFReportingHandler
{
    class ThreatDistributedTrail : WidgetBaseHandler
    {
        public ThreatDistributedTrail()
            : base(WebUtilities.WFRequestType.Threat_Distribution_Trail)
        {
        }
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFTopXThreat.WFTopValue topX = (WFTopXThreat.WFTopValue)Enum.Parse(typeof(WFTopXThreat.WFTopValue), Request["TOPX"]);
            WFTMCMScope.TreeSelection selection = WFTMCMScope.TreeSelection.ALL;
            selection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
            // An absent ThreatName becomes an empty string, so the report never receives null for
            // it.
            string threatName = Request["ThreatName"] == null ? "" : Request["ThreatName"];
            WFReporting handler = new WFReporting(Request["T"]);
            // Unlike the grouped reports, no G or sort fields are read.
            return handler.ThreatDistributedTrail(topX, DayRange, CurrentTime, CmUser, WID, selection, threatName, Request);
        }
    }
}
