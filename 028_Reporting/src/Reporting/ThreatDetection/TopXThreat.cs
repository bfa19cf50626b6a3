/*
 * Serves the top-X threat widget. It parses G, TOPX and SELECTION into enums and returns
 * WFReporting.TopXThreat's result for the given day range. The base constructor registers
 * WFRequestType.Top_X_Threat.
 */
using System;
using System.Web;
using System.Web.Profile;
using AlmeZo.CALLEDOR.Utilities.Reporting;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
namespace AlmeZo.CALLEDOR.Utilities.WFReportingHandler
{
    class TopXThreat : WidgetBaseHandler
    {
        public TopXThreat()
            : base(WebUtilities.WFRequestType.Top_X_Threat)
        {
        }
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFTopXThreat.WFGroupType gType = (WFTopXThreat.WFGroupType)Enum.Parse(typeof(WFTopXThreat.WFGroupType), Request["G"]);
            // TOPX is parsed into the WFTopValue enum, not an integer. The text must name a member
            // or be a numeric string.
            WFTopXThreat.WFTopValue topX = (WFTopXThreat.WFTopValue)Enum.Parse(typeof(WFTopXThreat.WFTopValue), Request["TOPX"]);
            WFTMCMScope.TreeSelection selection = WFTMCMScope.TreeSelection.ALL;
            selection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
            WFReporting handler = new WFReporting(Request["T"]);
            // No sort fields are read, so ordering is left to the report.
            return handler.TopXThreat(gType, topX, DayRange, CurrentTime, CmUser, WID, selection, Request);
        }
    }
}
