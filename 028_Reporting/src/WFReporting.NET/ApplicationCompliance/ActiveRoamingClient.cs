/*
 * Serves the active roaming client widget. It parses only SELECTION, then returns
 * WFReporting.ActiveRoamingClient's result for the day range, time, user and widget id.
 */
using System;
using System.Web;
using System.Web.Profile;
using AlmeZo.CALLEDOR.Utilities.Reporting;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;

namespace AlmeZo.CALLEDOR.Utilities.WFReportingHandler
{
    class ActiveRoamingClient : WidgetBaseHandler
    {
        public ActiveRoamingClient()
            : base(WebUtilities.WFRequestType.ActiveRoamingClient)
        { }
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFReporting handler = new WFReporting(Request["T"]);
            // The WFReporting object is built before parsing. A bad SELECTION therefore throws
            // after construction, and the instance is discarded.
            WFTMCMScope.TreeSelection selection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
            return handler.ActiveRoamingClient(DayRange, CurrentTime, CmUser, WID, selection, Request);
        }
    }
}
