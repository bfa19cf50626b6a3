/*
 * Turns each dashboard widget request into a report string, with one small handler class per
 * widget type. Every class hands its own WFRequestType to the WidgetBaseHandler constructor and
 * overrides Execute. Execute reads named request values (SELECTION, G, V, SORTDIRECTION,
 * SORTFIELD, T), converts the enum-typed ones with Enum.Parse, builds a WFReporting from T, and
 * returns whatever the like-named WFReporting method produces. No state is shared between calls,
 * because each Execute creates its own WFReporting. Only ViolationCntByChannel catches exceptions;
 * in every other handler a missing or unknown value propagates out of Execute to the caller.
 */
using AlmeZo.CALLEDOR.Utilities.Reporting;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using System;
using System.Web;

namespace AlmeZo.CALLEDOR.Utilities.WFReportingHandler
{
    /// <summary>
    /// ApplicationStatus Class
    /// </summary>
    class ApplicationStatus : WidgetBaseHandler
    {
        /// <summary>
        /// Passes WFRequestType.ApplicationStatus to the base constructor; each handler below does
        /// the same with its own request type, and only that enum value, not the class name, is
        /// handed to the base.
        /// </summary>
        public ApplicationStatus() : base(WFRequestType.ApplicationStatus)
        {
        }

        /// <summary>
        /// Builds the application status report from scope, group type, sort direction and sort
        /// field; of its own parameters it forwards CurrentTime, CmUser and WID, along with the
        /// whole request.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                                        WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFTMCMScope.TreeSelection scope = WFTMCMScope.TreeSelection.ALL;
            // Request[name] searches the query string, form, cookies and server variables in turn
            // and yields null when SELECTION is in none of them; Enum.Parse then throws
            // ArgumentNullException, and a name that matches no member throws ArgumentException.
            // Matching is case-sensitive, so "all" is rejected where "ALL" parses.
            scope = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);

            // Written fully qualified because inside this class the simple name ApplicationStatus
            // resolves to this handler class, not to the WFInformation type that declares
            // WFGroupType; shortening it would fail to compile.
            AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.ApplicationStatus.WFGroupType grouptype = (AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.ApplicationStatus.WFGroupType)Enum.Parse(typeof(AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.ApplicationStatus.WFGroupType), Request["G"]);
            // for column sorting.
            AlphabeticSort sortType = (AlphabeticSort)Enum.Parse(typeof(AlphabeticSort), Request["SORTDIRECTION"]);
            // SORTFIELD is passed on unparsed and unchecked, so an absent field arrives at
            // WFReporting.ApplicationStatus as null.
            string sortName = Request["SORTFIELD"];
            // T is the only request value used to construct WFReporting; each call gets a fresh
            // instance, so nothing carries over between widget refreshes.
            WFReporting Rpt = new WFReporting(Request["T"]);
            // The request itself is forwarded too, which gives the report access to any value not
            // extracted above.
            return Rpt.ApplicationStatus(grouptype, CurrentTime, CmUser, scope, WID, sortType, sortName, Request);
        }
    }

    /// <summary>
    /// AntiVirusSummary Class
    /// </summary>
    class AntiVirusSummary : WidgetBaseHandler
    {
        public AntiVirusSummary() : base(WFRequestType.AntiVirusSummary)
        {
        }

        /// <summary>
        /// This and the six summaries after it, through WebSecuritySummary, share one shape: scope
        /// from SELECTION, then group and view type from G and V as WFThreatStatistics enums, then
        /// the same nine arguments in the same order.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFTMCMScope.TreeSelection scope = WFTMCMScope.TreeSelection.ALL;
            // Parsing happens before WFReporting is built, so a bad SELECTION, G or V stops the
            // call without creating a report object.
            scope = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);

            // This G uses WFThreatStatistics.WFGroupType, a different enum from the one
            // ApplicationStatus parses, so a G value valid for one widget need not be valid for
            // the other.
            WFThreatStatistics.WFGroupType grouptype = (WFThreatStatistics.WFGroupType)Enum.Parse(typeof(WFThreatStatistics.WFGroupType), Request["G"]);
            // V has no fallback; an absent V throws ArgumentNullException just as SELECTION and G
            // do.
            WFThreatStatistics.WFViewType viewType = (WFThreatStatistics.WFViewType)Enum.Parse(typeof(WFThreatStatistics.WFViewType), Request["V"]);

            WFReporting Rpt = new WFReporting(Request["T"]);
            // Argument order is group, view, DayRange, CurrentTime, CmUser, pageApInfo, WID,
            // scope, Request; the DLP handlers further down put scope after Request instead, so
            // match the target method when copying a call.
            return Rpt.AntiVirusSummary(grouptype, viewType, DayRange, CurrentTime, CmUser, pageApInfo, WID, scope, Request);
        }
    }

    /// <summary>
    /// ContentSecuritySummary Class
    /// </summary>
    class ContentSecuritySummary : WidgetBaseHandler
    {

        public ContentSecuritySummary() : base(WFRequestType.ContentSecuritySummary)
        {
        }

        /// <summary>
        /// Reads exactly the same values as AntiVirusSummary; only the WFReporting method that
        /// renders the result differs.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFTMCMScope.TreeSelection scope = WFTMCMScope.TreeSelection.ALL;
            // Enum.Parse also accepts a numeric string, so for example "5" parses even if no
            // TreeSelection member has that value, and that number is passed on as the scope.
            scope = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);

            WFThreatStatistics.WFGroupType grouptype = (WFThreatStatistics.WFGroupType)Enum.Parse(typeof(WFThreatStatistics.WFGroupType), Request["G"]);
            WFThreatStatistics.WFViewType viewType = (WFThreatStatistics.WFViewType)Enum.Parse(typeof(WFThreatStatistics.WFViewType), Request["V"]);
            WFReporting Rpt = new WFReporting(Request["T"]);
            return Rpt.ContentSecuritySummary(grouptype, viewType, DayRange, CurrentTime, CmUser, pageApInfo, WID, scope, Request);
        }
    }

    /// <summary>
    /// NetworkVirusSummary Class
    /// </summary>
    class NetworkVirusSummary : WidgetBaseHandler
    {
        public NetworkVirusSummary() : base(WFRequestType.NetworkVirusSummary)
        {
        }

        /// <summary>
        /// Same inputs and argument order as the other threat summaries, routed to
        /// WFReporting.NetworkVirusSummary.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFTMCMScope.TreeSelection scope = WFTMCMScope.TreeSelection.ALL;
            scope = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);

            WFThreatStatistics.WFGroupType grouptype = (WFThreatStatistics.WFGroupType)Enum.Parse(typeof(WFThreatStatistics.WFGroupType), Request["G"]);
            WFThreatStatistics.WFViewType viewType = (WFThreatStatistics.WFViewType)Enum.Parse(typeof(WFThreatStatistics.WFViewType), Request["V"]);
            WFReporting Rpt = new WFReporting(Request["T"]);
            return Rpt.NetworkVirusSummary(grouptype, viewType, DayRange, CurrentTime, CmUser, pageApInfo, WID, scope, Request);
        }
    }

    /// <summary>
    /// PersonalFirewallSummary Class
    /// </summary>
    class PersonalFirewallSummary : WidgetBaseHandler
    {
        public PersonalFirewallSummary() : base(WFRequestType.PersonalFirewallSummary)
        {
        }

        /// <summary>
        /// Same inputs and argument order as the other threat summaries, routed to
        /// WFReporting.PersonalFirewallSummary.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFTMCMScope.TreeSelection scope = WFTMCMScope.TreeSelection.ALL;
            scope = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);

            WFThreatStatistics.WFGroupType grouptype = (WFThreatStatistics.WFGroupType)Enum.Parse(typeof(WFThreatStatistics.WFGroupType), Request["G"]);
            WFThreatStatistics.WFViewType viewType = (WFThreatStatistics.WFViewType)Enum.Parse(typeof(WFThreatStatistics.WFViewType), Request["V"]);
            WFReporting Rpt = new WFReporting(Request["T"]);
            return Rpt.PersonalFirewallSummary(grouptype, viewType, DayRange, CurrentTime, CmUser, pageApInfo, WID, scope, Request);
        }
    }

    /// <summary>
    /// SpywareSummary Class
    /// </summary>
    class SpywareSummary : WidgetBaseHandler
    {
        public SpywareSummary() : base(WFRequestType.SpywareSummary)
        {
        }

        /// <summary>
        /// Same inputs and argument order as the other threat summaries, routed to
        /// WFReporting.SpywareSummary.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFTMCMScope.TreeSelection scope = WFTMCMScope.TreeSelection.ALL;
            scope = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);

            WFThreatStatistics.WFGroupType grouptype = (WFThreatStatistics.WFGroupType)Enum.Parse(typeof(WFThreatStatistics.WFGroupType), Request["G"]);
            WFThreatStatistics.WFViewType viewType = (WFThreatStatistics.WFViewType)Enum.Parse(typeof(WFThreatStatistics.WFViewType), Request["V"]);
            WFReporting Rpt = new WFReporting(Request["T"]);
            return Rpt.SpywareSummary(grouptype, viewType, DayRange, CurrentTime, CmUser, pageApInfo, WID, scope, Request);
        }
    }

    /// <summary>
    /// ViolationStatus Class
    /// </summary>
    class ViolationStatus : WidgetBaseHandler
    {
        public ViolationStatus() : base(WFRequestType.ViolationStatus)
        {
        }

        /// <summary>
        /// Although its name resembles the DLP handlers below, this one parses a view type and uses
        /// the WFThreatStatistics enums, like the threat summaries above.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFTMCMScope.TreeSelection scope = WFTMCMScope.TreeSelection.ALL;
            scope = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);

            WFThreatStatistics.WFGroupType grouptype = (WFThreatStatistics.WFGroupType)Enum.Parse(typeof(WFThreatStatistics.WFGroupType), Request["G"]);
            WFThreatStatistics.WFViewType viewType = (WFThreatStatistics.WFViewType)Enum.Parse(typeof(WFThreatStatistics.WFViewType), Request["V"]);
            WFReporting Rpt = new WFReporting(Request["T"]);
            return Rpt.ViolationStatus(grouptype, viewType, DayRange, CurrentTime, CmUser, pageApInfo, WID, scope, Request);
        }
    }

    /// <summary>
    /// WebSecuritySummary Class
    /// </summary>
    class WebSecuritySummary : WidgetBaseHandler
    {
        public WebSecuritySummary() : base(WFRequestType.WebSecuritySummary)
        {
        }

        /// <summary>
        /// Same inputs and argument order as the other threat summaries, routed to
        /// WFReporting.WebSecuritySummary.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFTMCMScope.TreeSelection scope = WFTMCMScope.TreeSelection.ALL;
            scope = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);

            WFThreatStatistics.WFGroupType grouptype = (WFThreatStatistics.WFGroupType)Enum.Parse(typeof(WFThreatStatistics.WFGroupType), Request["G"]);
            WFThreatStatistics.WFViewType viewType = (WFThreatStatistics.WFViewType)Enum.Parse(typeof(WFThreatStatistics.WFViewType), Request["V"]);
            WFReporting Rpt = new WFReporting(Request["T"]);
            return Rpt.WebSecuritySummary(grouptype, viewType, DayRange, CurrentTime, CmUser, pageApInfo, WID, scope, Request);
        }
    }

    //Feed-related reports    
    /// <summary>
    /// FRSMalwareDetection Class
    /// </summary>
    class FRSMalwareDetection : WidgetBaseHandler
    {
        public FRSMalwareDetection() : base(WFRequestType.FRSMalwareDetection)
        {
        }

        /// <summary>
        /// The feed reports here read nothing from the request before building the report;
        /// FRSMalwareDetection, WRSTopBadActors, WRSTopTargetedVictims and ERSSpamSourceMap all
        /// forward CurrentTime, CmUser, WID and Request, with no day range or scope.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFReporting Rpt = new WFReporting(Request["T"]);
            return Rpt.FRSMalwareDetection(CurrentTime, CmUser, WID, Request);
        }
    }

    /// <summary>
    /// WRSTopBadActors Class
    /// </summary>
    class WRSTopBadActors : WidgetBaseHandler
    {
        /// <summary>
        /// The class name is plural, but the request type passed to the base is the singular
        /// WFRequestType.WRSTopBadActor; the same holds for WRSTopTargetedVictims below.
        /// </summary>
        public WRSTopBadActors() : base(WFRequestType.WRSTopBadActor)
        {
        }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFReporting Rpt = new WFReporting(Request["T"]);
            return Rpt.WRSTopBadActors(CurrentTime, CmUser, WID, Request);
        }
    }

    /// <summary>
    /// WRSTopTargetedVictims Class
    /// </summary>
    class WRSTopTargetedVictims : WidgetBaseHandler
    {
        public WRSTopTargetedVictims() : base(WFRequestType.WRSTopTargetedVictim)
        {
        }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFReporting Rpt = new WFReporting(Request["T"]);
            // Identical call shape to WRSTopBadActors; only the WFReporting method differs.
            return Rpt.WRSTopTargetedVictims(CurrentTime, CmUser, WID, Request);
        }
    }

    /// <summary>
    /// ERSSpamSourceMap Class
    /// </summary>
    class ERSSpamSourceMap : WidgetBaseHandler
    {
        public ERSSpamSourceMap() : base(WFRequestType.ERSSpamSourceMap)
        {
        }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFReporting Rpt = new WFReporting(Request["T"]);
            // Identical call shape to the other feed reports, so any failure can only come from
            // WFReporting, not from parsing here.
            return Rpt.ERSSpamSourceMap(CurrentTime, CmUser, WID, Request);
        }
    }

    /// <summary>
    /// FRSTopMalwareDetection Class
    /// </summary>
    class FRSTopMalwareDetection : WidgetBaseHandler
    {
        public FRSTopMalwareDetection() : base(WFRequestType.FRSTopMalwareDetection)
        {
        }

        /// <summary>
        /// The one feed report that honours column sorting and a day range; here CurrentTime comes
        /// before DayRange, the reverse of the threat summaries.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            // SORTDIRECTION must name an AlphabeticSort member; an absent or unknown direction
            // throws before the report is built.
            AlphabeticSort sortType = (AlphabeticSort)Enum.Parse(typeof(AlphabeticSort), Request["SORTDIRECTION"]);
            string sortName = Request["SORTFIELD"];
            WFReporting Rpt = new WFReporting(Request["T"]);
            return Rpt.FRSTopMalwareDetection(CurrentTime, DayRange, CmUser, WID, sortType, sortName, Request);
        }
    }

    /// <summary>
    /// SPNThreatStatistic Class
    /// </summary>
    class SPNThreatStatistic : WidgetBaseHandler
    {
        public SPNThreatStatistic() : base(WFRequestType.SPNThreatStatistic)
        {
        }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            // Here WFReporting is constructed before G is parsed, so a bad G or SORTDIRECTION
            // throws after the report object already exists.
            WFReporting Rpt = new WFReporting(Request["T"]);

            // G uses the same WFThreatStatistics.WFGroupType as the threat summaries, but no
            // SELECTION scope or view type is read for this widget.
            WFThreatStatistics.WFGroupType grouptype = (WFThreatStatistics.WFGroupType)Enum.Parse(typeof(WFThreatStatistics.WFGroupType), Request["G"]);

            AlphabeticSort sortType = (AlphabeticSort)Enum.Parse(typeof(AlphabeticSort), Request["SORTDIRECTION"]);
            string sortName = Request["SORTFIELD"];
            // DayRange precedes CurrentTime here, and the sort pair sits between WID and Request,
            // as in ApplicationStatus.
            return Rpt.SPNThreatStatistic(grouptype, DayRange, CurrentTime, CmUser, WID, sortType, sortName, Request);
        }
    }

    /// <summary>
    /// SPNComponentCompliance Class
    /// </summary>
    class SPNComponentCompliance : WidgetBaseHandler
    {
        public SPNComponentCompliance() : base(WFRequestType.SPNComponentCompliance)
        {
        }

        /// <summary>
        /// Only T is read from the request; the day range, time, user, widget id and request pass
        /// straight through.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {

            WFReporting Rpt = new WFReporting(Request["T"]);
            return Rpt.SPNComponentCompliance(DayRange, CurrentTime, CmUser, WID, Request);
        }
    }
    #region Analytics Dashboard Widget
    /// <summary>
    /// ADWidget class
    /// </summary>
    class ADWidget : WidgetBaseHandler
    {
        public ADWidget() : base(WFRequestType.ADWidget)
        {
        }

        /// <summary>
        /// Same call shape as SPNComponentCompliance: DayRange, CurrentTime, CmUser, WID and
        /// Request, with nothing parsed here.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {

            WFReporting Rpt = new WFReporting(Request["T"]);
            return Rpt.ADWidget(DayRange, CurrentTime, CmUser, WID, Request);
        }
    }
    #endregion
    /// <summary>
    /// SCloudTreeWidget Class
    /// </summary>
    class SCloudTreeWidget : WidgetBaseHandler
    {
        public SCloudTreeWidget() : base(WFRequestType.SCloudTreeWidget)
        {
        }

        /// <summary>
        /// Same call shape as ADWidget; no scope, group or sort values are read for this tree
        /// widget.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFReporting Rpt = new WFReporting(Request["T"]);
            return Rpt.SCloudTreeWidget(DayRange, CurrentTime, CmUser, WID, Request);
        }
    }

    /// <summary>
    /// QuickLaunchResult Class
    /// </summary>
    class QuickLaunchResult : WidgetBaseHandler
    {
        public QuickLaunchResult() : base(WFRequestType.QuickLaunch)
        {
        }

        /// <summary>
        /// Of all the inputs, only CmUser reaches WFReporting.QuickLaunchResult, though the
        /// instance is still built from T.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFReporting Rpt = new WFReporting(Request["T"]);
            return Rpt.QuickLaunchResult(CmUser);
        }
    }

    /// <summary>
    /// PolicyResult Class
    /// </summary>
    class PolicyResult : WidgetBaseHandler
    {
        public PolicyResult() : base(WFRequestType.PolicyResult)
        {
        }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            WFTMCMScope.TreeSelection Selection = WFTMCMScope.TreeSelection.ALL;
            // A missing SELECTION throws here before G is even read.
            Selection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
            // G stays a raw string instead of being parsed into an enum, so any text, or null when
            // absent, is handed to the report unchecked.
            string grouptype = Request["G"];

            // The sort direction is validated by Enum.Parse, while the sort field below is not.
            AlphabeticSort sortType = (AlphabeticSort)Enum.Parse(typeof(AlphabeticSort), Request["SORTDIRECTION"]);
            string sortName = Request["SORTFIELD"];

            WFReporting Rpt = new WFReporting(Request["T"]);
            // Calling ToString on sortName needs SORTFIELD to be present; if it is absent,
            // sortName is null and the call throws NullReferenceException before the report runs.
            // That makes this field required here, whereas ApplicationStatus passes a null field
            // through.
            return Rpt.PolicyResult(grouptype, CurrentTime, CmUser, Selection, WID, sortType, sortName.ToString(), Request);
        }
    }

    #region DLP
    /// <summary>
    /// ViolationCnt Class
    /// </summary>
    class ViolationCnt : WidgetBaseHandler
    {
        public ViolationCnt() : base(WFRequestType.DLPViolationCnt)
        {
        }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            // The DLP handlers parse SELECTION directly into scope and read no group, view or sort
            // values.
            WFTMCMScope.TreeSelection scope = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
            WFReporting Rpt = new WFReporting(Request["T"]);
            // Scope is the last argument, after Request, unlike the threat summaries where it
            // comes before Request.
            return Rpt.ViolationCnt(DayRange, CurrentTime, CmUser, WID, Request, scope);
        }
    }

    /// <summary>
    /// TemplateMatch Class
    /// </summary>
    class TemplateMatch : WidgetBaseHandler
    {
        public TemplateMatch() : base(WFRequestType.DLPTemplateMatch)
        {
        }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            // Same inputs and argument order as ViolationCnt, routed to WFReporting.TemplateMatch.
            WFTMCMScope.TreeSelection scope = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
            WFReporting Rpt = new WFReporting(Request["T"]);
            return Rpt.TemplateMatch(DayRange, CurrentTime, CmUser, WID, Request, scope);
        }
    }

    /// <summary>
    /// Same inputs as the other DLP handlers, but failures are turned into the response text rather
    /// than thrown.
    /// </summary>
    class ViolationCntByChannel : WidgetBaseHandler
    {
        public ViolationCntByChannel() : base(WFRequestType.DLPViolationCntByChannel)
        {
        }

        /// <summary>
        /// Override method from base class to summery the violation cnt number of each channel
        /// </summary>
        /// <param name="Request">HttpRequest</param>
        /// <param name="CmUser">CALLEDOR_MembershipUser</param>
        /// <param name="CurrentTime">TimeStamp</param>
        /// <param name="DayRange">Date duration range</param>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                            WFDayRange DayRange, string WID, string pageApInfo)
        {
            // The try covers the SELECTION parse, the WFReporting construction and the report
            // call, so an exception from any of the three is caught below.
            try
            {
                WFTMCMScope.TreeSelection scope = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
                WFReporting Rpt = new WFReporting(Request["T"]);
                return Rpt.ViolationCntByChannel(DayRange, CurrentTime, CmUser, WID, Request, scope);
            }
            catch (Exception ex)
            {
                // The exception message is returned in place of the widget output, so a caller
                // gets the message text as the response string with no sign of failure; nothing is
                // rethrown or logged here.
                return ex.Message.ToString();
            }
        }
    }
    #endregion
}
