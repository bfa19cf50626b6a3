/*
 * Serves the threat-statistics widget. Group type G and view type V pick how the statistics are
 * shaped. SELECTION, SORTDIRECTION and SORTFIELD set scope and order. All of them, with the day
 * range, time, user and widget id, go to WFReporting.ThreatStastics.
 */
using System;
using System.Web;
using System.Web.Profile;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.Reporting;

namespace AlmeZo.CALLEDOR.Utilities.WFReportingHandler
{
    class ThreatStatistic : WidgetBaseHandler
    {
        public ThreatStatistic()
            : base(WebUtilities.WFRequestType.Threat_Statistic)
        {
        }
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFThreatStatistics.WFGroupType gType = (WFThreatStatistics.WFGroupType)Enum.Parse(typeof(WFThreatStatistics.WFGroupType), Request["G"]);
            // V must name a WFViewType member. A missing or unknown value throws before any report
            // is built.
            WFThreatStatistics.WFViewType vType = (WFThreatStatistics.WFViewType)Enum.Parse(typeof(WFThreatStatistics.WFViewType), Request["V"]);
            WFTMCMScope.TreeSelection selection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
            AlphabeticSort sortDirection = (AlphabeticSort)Enum.Parse(typeof(AlphabeticSort), Request["SORTDIRECTION"]);
            string orderBy = Request["SORTFIELD"];
            WFReporting handler = new WFReporting(Request["T"]);
            // SELECTION is parsed directly here, with no ALL initial value. A missing one still
            // throws in Enum.Parse.
            return handler.ThreatStastics(gType, vType, DayRange, CurrentTime, CmUser, WID, selection, sortDirection, orderBy, Request);
        }
    }
}
