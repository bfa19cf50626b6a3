/*
 * Serves the application server status widget in the same way as the compliance handler. Group
 * type, tree selection and sort direction are parsed from the request. They are then handed, with
 * the sort field, user, time and widget id, to a WFReporting built from the T value. The base
 * constructor registers WFRequestType.Application_Server_Status.
 */
using System;
using System.Web;
using System.Web.Profile;
using System.Web.UI;
using log4net;
using log4net.Config;

using AlmeZo.CALLEDOR.Utilities.Reporting;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
namespace AlmeZo.CALLEDOR.Utilities.WFReportingHandler
{
    class ApplicationServerStatus : WidgetBaseHandler
    {
        public ApplicationServerStatus()
            : base(WebUtilities.WFRequestType.Application_Server_Status)
        { }
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFTMCMScope.TreeSelection selection = WFTMCMScope.TreeSelection.ALL;
            selection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
            // G is parsed into ApplicationStatus.WFGroupType, not the compliance enum, so the same
            // text can map to a different member or fail here.
            WFCommader.WFInformation.ApplicationStatus.WFGroupType gType = (WFCommader.WFInformation.ApplicationStatus.WFGroupType)Enum.Parse(typeof(WFCommader.WFInformation.ApplicationStatus.WFGroupType), Request["G"]);
            AlphabeticSort sortDirection = (AlphabeticSort)Enum.Parse(typeof(AlphabeticSort), Request["SORTDIRECTION"]);
            string orderBy = Request["SORTFIELD"];
            WFReporting handler = new WFReporting(Request["T"]);
            // No accept level is read here, unlike the compliance handler. DayRange and pageApInfo
            // are not forwarded.
            return handler.ApplicationServerStatus(gType, CurrentTime, CmUser, selection, WID, sortDirection, orderBy, Request);
        }
    }
}
