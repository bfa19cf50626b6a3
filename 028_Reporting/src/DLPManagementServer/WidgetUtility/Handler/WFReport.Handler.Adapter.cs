/*
 * Maps widget report requests onto WFReporting. Each class is a WidgetBaseHandler tied through its
 * constructor to one WFRequestType, and its Execute override builds a WFReporting from the
 * request's "T" value and calls the report method of the same name with the day range, current
 * time, user, widget ID and request. Most handlers read a tree-selection scope from the request's
 * "SELECTION" value with Enum.Parse; some fix the scope at ALL or UserView, and
 * QueryPotentialCompromisedHostWidget passes none. WidgetResource loads and dispatches through
 * WidgetResourceController instead. Any exception is caught and its message is returned in place
 * of the report string.
 */
using System;

using System.Security.Cryptography;

using AlmeZo.CALLEDOR.Utilities.Reporting;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;

using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.RestfulServiceUtility;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.SessionState;



namespace AlmeZo.CALLEDOR.Utilities.WFReportingHandler
{
    #region 8.0 Widget DLP

    /// <summary>
    /// Handler for TOP_TEMPLATE_BY_CHANNEL, and the pattern most classes below repeat: parse the
    /// scope, build a WFReporting, call its method of the same name and return that string.
    /// </summary>
    internal class TopTemplateByChannel : WidgetBaseHandler
    {
        /// <summary>
        /// The WFRequestType handed to the base constructor binds this class to one request type;
        /// the constructors of the other handlers differ only in this value.
        /// </summary>
        public TopTemplateByChannel() : base(WFRequestType.TOP_TEMPLATE_BY_CHANNEL) { }

        /// <summary>
        /// Returns the report text from WFReporting, or the exception message on failure, so the
        /// caller gets a plain string either way and cannot tell success from error by type alone.
        /// </summary>
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            // The try also covers the scope parse, so a bad or missing SELECTION value becomes a
            // returned message instead of an exception leaving Execute.
            try
            {
                // Request["SELECTION"] searches query string, form, cookies and server variables
                // in turn and gives null when the key is absent. Enum.Parse then throws
                // ArgumentNullException, or ArgumentException for a name matching no member, since
                // this overload is case-sensitive. For example "ALL" yields TreeSelection.ALL,
                // while "all" fails and its message is returned.
                WFTMCMScope.TreeSelection TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
                // The raw value under request key "T" goes to the WFReporting constructor
                // unchanged and is null when the request lacks it; a new instance is made on every
                // call.
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                // DayRange and CurrentTime are forwarded exactly as received, and the whole
                // request object is passed along with the parsed scope.
                return WF_REPORTING.TopTemplateByChannel(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }



    #endregion

    #region 8.0 Widget DLP

    /// <summary>
    /// Same flow as TopTemplateByChannel, bound to TOP_VIOLATORS_BY_CHANNEL and calling
    /// WFReporting.TopViolatorsByChannel.
    /// </summary>
    internal class TopViolatorsByChannel : WidgetBaseHandler
    {
        public TopViolatorsByChannel() : base(WFRequestType.TOP_VIOLATORS_BY_CHANNEL) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // Enum.Parse also accepts a numeric string such as "3" and casts it even when no
                // member has that value, so the scope passed on is not limited to named members.
                WFTMCMScope.TreeSelection TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                return WF_REPORTING.TopViolatorsByChannel(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }



    #endregion

    #region 8.0 Widget DLP

    /// <summary>
    /// Same parse-and-forward flow, bound to TEMPLATE_MATCH_BY_CHANNEL.
    /// </summary>
    internal class TemplateMatchByChannel : WidgetBaseHandler
    {
        public TemplateMatchByChannel() : base(WFRequestType.TEMPLATE_MATCH_BY_CHANNEL) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                // The selected scope and the caller's day range go to TemplateMatchByChannel; its
                // string result is returned as is.
                return WF_REPORTING.TemplateMatchByChannel(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }



    #endregion

    #region 8.0 Widget DLP

    /// <summary>
    /// Same parse-and-forward flow, bound to TEMPLATE_MATCH_BY_TEMPLATE.
    /// </summary>
    internal class TemplateMatchByTemplate : WidgetBaseHandler
    {
        public TemplateMatchByTemplate() : base(WFRequestType.TEMPLATE_MATCH_BY_TEMPLATE) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // A request without SELECTION makes this parse throw, and the caller receives the
                // exception message instead of report data.
                WFTMCMScope.TreeSelection TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                return WF_REPORTING.TemplateMatchByTemplate(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }



    #endregion

    #region 8.0 Widget DLP

    /// <summary>
    /// Same parse-and-forward flow, bound to TOP_CHANNEL_BY_TEMPLATE.
    /// </summary>
    internal class TopChannelByTemplate : WidgetBaseHandler
    {
        public TopChannelByTemplate() : base(WFRequestType.TOP_CHANNEL_BY_TEMPLATE) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                // The result of TopChannelByTemplate is returned without change.
                return WF_REPORTING.TopChannelByTemplate(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }



    #endregion

    #region 8.0 Widget DLP

    /// <summary>
    /// Same parse-and-forward flow, bound to VIOLATION_CNT_BY_TEMPLATE.
    /// </summary>
    internal class ViolationCntByTemplate : WidgetBaseHandler
    {
        public ViolationCntByTemplate() : base(WFRequestType.VIOLATION_CNT_BY_TEMPLATE) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                // The arguments go to ViolationCntByTemplate in the same order as in the other
                // handlers: range, time, user, widget ID, request, scope.
                return WF_REPORTING.ViolationCntByTemplate(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }



    #endregion

    #region 8.0 Widget DLP

    /// <summary>
    /// Same parse-and-forward flow, bound to TOP_VIOLATORS_BY_TEMPLATE.
    /// </summary>
    internal class TopViolatorsByTemplate : WidgetBaseHandler
    {
        public TopViolatorsByTemplate() : base(WFRequestType.TOP_VIOLATORS_BY_TEMPLATE) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                return WF_REPORTING.TopViolatorsByTemplate(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }



    #endregion

    #region 8.0 Widget DLP

    /// <summary>
    /// Same parse-and-forward flow, bound to TOP_VIOLATORS.
    /// </summary>
    internal class TopViolators : WidgetBaseHandler
    {
        public TopViolators() : base(WFRequestType.TOP_VIOLATORS) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                // The result of TopViolators is returned as is; any exception from inside it is
                // caught below.
                return WF_REPORTING.TopViolators(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }



    #endregion

    #region 8.0 Widget DLP

    /// <summary>
    /// Handler for USER_STATUS_BY_SEVERITY that does not read SELECTION.
    /// </summary>
    internal class UserStatusBySeverity : WidgetBaseHandler
    {
        public UserStatusBySeverity() : base(WFRequestType.USER_STATUS_BY_SEVERITY) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // The scope is fixed at ALL, so this handler needs no SELECTION value and cannot
                // fail on a bad one; any SELECTION sent with the request is ignored.
                WFTMCMScope.TreeSelection TreeSelection = WFTMCMScope.TreeSelection.ALL;
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                return WF_REPORTING.UserStatusBySeverity(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }



    #endregion

    #region 8.0 Widget DLP

    /// <summary>
    /// Handler for DLP_INCIDENT_LIST, with a fixed scope.
    /// </summary>
    internal class GetIncidentList : WidgetBaseHandler
    {
        public GetIncidentList() : base(WFRequestType.DLP_INCIDENT_LIST) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // Unlike the other fixed-scope handlers, this one always passes UserView, whatever
                // the request contains.
                WFTMCMScope.TreeSelection TreeSelection = WFTMCMScope.TreeSelection.UserView;
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                // A failure here returns ex.Message directly, which is the same text the ToString
                // form gives in the other handlers.
                return WF_REPORTING.GetIncidentList(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message); }
        }
    }



    #endregion
     
    #region 9.0 C&C Callback Widget

    /// <summary>
    /// C&amp;C handler for CNC_OBJECT_CONNECT_TREND_OVERTIME, using the same parse-and-forward flow
    /// as the DLP handlers.
    /// </summary>
    internal class CnCObjectConnectTrendOvertime : WidgetBaseHandler
    {
        public CnCObjectConnectTrendOvertime() : base(WFRequestType.CNC_OBJECT_CONNECT_TREND_OVERTIME) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // As above, a missing or unknown SELECTION ends in the catch, and its message is
                // the response.
                WFTMCMScope.TreeSelection TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);

                return WF_REPORTING.CnCObjectConnectTrendOvertime(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message); }
        }
    }

    /// <summary>
    /// C&amp;C handler for CNC_GET_EVENT_LIST.
    /// </summary>
    internal class CnCGetEventListOperation : WidgetBaseHandler
    {
        public CnCGetEventListOperation() : base(WFRequestType.CNC_GET_EVENT_LIST) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);

                // The event list is produced entirely by WFReporting.CnCGetEventListOperation;
                // this class only supplies the scope and the reporting object.
                return WF_REPORTING.CnCGetEventListOperation(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message); }
        }
    }

    
    /// <summary>
    /// C&amp;C handler for CNC_GET_HOST_LIST.
    /// </summary>
    internal class CnCGetHostListOperation : WidgetBaseHandler
    {
        public CnCGetHostListOperation() : base(WFRequestType.CNC_GET_HOST_LIST) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);

                // Returns the host list string from CnCGetHostListOperation, or the exception
                // message below.
                return WF_REPORTING.CnCGetHostListOperation(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message); }
        }
    }


    /// <summary>
    /// C&amp;C handler for CNC_EVENT_WIDGET.
    /// </summary>
    internal class CnCEventsWidget : WidgetBaseHandler
    {
        public CnCEventsWidget() : base(WFRequestType.CNC_EVENT_WIDGET) { }
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection =  WFTMCMScope.TreeSelection.ALL;
                // The scope passed on is the one parsed from SELECTION; a parse failure jumps to
                // the catch before WFReporting is built.
                TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);

                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                return WF_REPORTING.CnCEventsWidget(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }

    /// <summary>
    /// C&amp;C handler for CNC_SERVER_STATUS.
    /// </summary>
    internal class ServerStatusWidget : WidgetBaseHandler
    {
        public ServerStatusWidget() : base(WFRequestType.CNC_SERVER_STATUS) { }
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection = WFTMCMScope.TreeSelection.ALL;
                TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);

                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                // Unlike the other handlers, the DayRange parameter is not forwarded here;
                // ServerStatusWidget receives only the time, user, widget ID, request and scope.
                return WF_REPORTING.ServerStatusWidget(CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }

    /// <summary>
    /// C&amp;C handler for CNC_COMPROMISED_HOST_LOG_SUMMARY.
    /// </summary>
    internal class QueryCompromisedHostLogSummaryWidget : WidgetBaseHandler
    {
        public QueryCompromisedHostLogSummaryWidget() : base(WFRequestType.CNC_COMPROMISED_HOST_LOG_SUMMARY) { }
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection = WFTMCMScope.TreeSelection.ALL;
                TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);

                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                // Forwards the parsed scope and the full argument set to the summary query.
                return WF_REPORTING.QueryCompromisedHostLogSummaryWidget(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }

    /// <summary>
    /// C&amp;C handler for CNC_COMPROMISED_HOST_LOG_DETAIL; same flow as the summary handler, but
    /// calling the detail query.
    /// </summary>
    internal class QueryCompromisedHostLogDetailWidget : WidgetBaseHandler
    {
        public QueryCompromisedHostLogDetailWidget() : base(WFRequestType.CNC_COMPROMISED_HOST_LOG_DETAIL) { }
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection = WFTMCMScope.TreeSelection.ALL;
                TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);

                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                // The detail query gets the same arguments as the summary query above.
                return WF_REPORTING.QueryCompromisedHostLogDetailWidget(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }


    #endregion

    #region 11.0 Botnet Detection Persona

    /// <summary>
    /// Handler for CNC_BND_POTENTIAL_HOST, the one report handler whose call carries no scope.
    /// </summary>
    internal class QueryPotentialCompromisedHostWidget : WidgetBaseHandler
    {
        public QueryPotentialCompromisedHostWidget() : base(WFRequestType.CNC_BND_POTENTIAL_HOST) { }
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // SELECTION is never read here, so a request without it still reaches WFReporting.
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                // The call takes range, time, user, widget ID and request, with no TreeSelection
                // argument.
                return WF_REPORTING.QueryPotentialCompromisedHostWidget(DayRange, CurrentTime, CmUser, WID, Request);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }

    #endregion

    #region WidgetResource Http Request Handler

    /// <summary>
    /// Handler for WIDGET_RESOURCE; it bypasses WFReporting and uses WidgetResourceController.
    /// </summary>
    internal class WidgetResource : WidgetBaseHandler
    {
        public WidgetResource() : base(WFRequestType.WIDGET_RESOURCE) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                                        WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // The static LoadAssembly runs on every request, before the controller instance is
                // created; an exception from it is returned as the message like any other.
                WidgetResourceController.LoadAssembly();
                WidgetResourceController entry = new WidgetResourceController();
                // Dispatch receives only the user; the request, time, day range and widget ID are
                // not passed to it, and its string is the response.
                return entry.Dispatch(CmUser);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }

    #endregion

    #region 10.0 Widget DEM

    /// <summary>
    /// Handler for DLP_INCIDENT_JOB with a fixed scope.
    /// </summary>
    internal class DLPIncidentJobWidget : WidgetBaseHandler
    {
        public DLPIncidentJobWidget() : base(WFRequestType.DLP_INCIDENT_JOB) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // Fixed at ALL, so any SELECTION value in the request has no effect on this
                // handler.
                WFTMCMScope.TreeSelection TreeSelection = WFTMCMScope.TreeSelection.ALL;
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                return WF_REPORTING.DLPIncidentJobWidget(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }



    #endregion

    #region 8.0 Widget DLP

    /// <summary>
    /// Handler for DLP_TREND_OVER_TIME with a fixed scope.
    /// </summary>
    internal class TrendOverTime : WidgetBaseHandler
    {
        public TrendOverTime() : base(WFRequestType.DLP_TREND_OVER_TIME) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // The scope is always ALL here; only DayRange and CurrentTime vary the trend
                // request on this side.
                WFTMCMScope.TreeSelection TreeSelection = WFTMCMScope.TreeSelection.ALL;
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);

                return WF_REPORTING.TrendOverTime(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }



    #endregion

    #region 8.0 Widget DLP

    /// <summary>
    /// Handler for DLP_INCIDENT_DETAIL with a fixed scope.
    /// </summary>
    internal class GetIncidentDetail : WidgetBaseHandler
    {
        public GetIncidentDetail() : base(WFRequestType.DLP_INCIDENT_DETAIL) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection = WFTMCMScope.TreeSelection.ALL;
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                // The detail query gets scope ALL; any incident choice has to come from the
                // request object, which is passed whole.
                return WF_REPORTING.GetIncidentDetail(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message); }
        }
    }

    #endregion

    #region 9.0 Widget DLP

    /// <summary>
    /// Handler for DLP_ADD_FILE_DOWNLOAD_LOG with a fixed scope.
    /// </summary>
    internal class AddFileDownloadLog : WidgetBaseHandler
    {
        public AddFileDownloadLog() : base(WFRequestType.DLP_ADD_FILE_DOWNLOAD_LOG) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection = WFTMCMScope.TreeSelection.ALL;
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                // The string from AddFileDownloadLog is returned as is; on failure only ex.Message
                // comes back.
                return WF_REPORTING.AddFileDownloadLog(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message); }
        }
    }



    #endregion

    #region 9.0 Widget DLP

    /// <summary>
    /// Handler for DLP_CHANGE_INCIDENT_STATUS with a fixed scope.
    /// </summary>
    internal class ChangeIncidentStatus : WidgetBaseHandler
    {
        public ChangeIncidentStatus() : base(WFRequestType.DLP_CHANGE_INCIDENT_STATUS) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection = WFTMCMScope.TreeSelection.ALL;
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                // The status change is carried out inside WFReporting.ChangeIncidentStatus; this
                // handler adds only scope ALL and the reporting object.
                return WF_REPORTING.ChangeIncidentStatus(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message); }
        }

        #endregion
    }

    #region 9.0 Widget DLP

    /// <summary>
    /// Handler for DLP_UPDATE_FILE_DOWNLOAD_RESULT with a fixed scope.
    /// </summary>
    internal class UpdateFileDownloadResult : WidgetBaseHandler
    {
        public UpdateFileDownloadResult() : base(WFRequestType.DLP_UPDATE_FILE_DOWNLOAD_RESULT) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                WFTMCMScope.TreeSelection TreeSelection = WFTMCMScope.TreeSelection.ALL;
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                // Returns the string from UpdateFileDownloadResult, or the exception message when
                // it throws.
                return WF_REPORTING.UpdateFileDownloadResult(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message); }
        }
    }



    #endregion

    #region WIDGET QUERY

    #region 8.0 Widget DLP

    /// <summary>
    /// Handler for TOP_VIOLATION_POLICY, parsing SELECTION like the channel and template handlers.
    /// </summary>
    internal class TopViolationPolicy : WidgetBaseHandler
    {
        public TopViolationPolicy() : base(WFRequestType.TOP_VIOLATION_POLICY) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // Here too SELECTION must be an exact member name or a numeric string; otherwise
                // the catch returns the parse error text.
                WFTMCMScope.TreeSelection TreeSelection = (WFTMCMScope.TreeSelection)Enum.Parse(typeof(WFTMCMScope.TreeSelection), Request["SELECTION"]);
                WFReporting WF_REPORTING = new WFReporting(Request["T"]);
                return WF_REPORTING.TopViolationPolicy(DayRange, CurrentTime, CmUser, WID, Request, TreeSelection);
            }
            catch (Exception ex) { return (ex.Message.ToString()); }
        }
    }



    #endregion





    #endregion
}
