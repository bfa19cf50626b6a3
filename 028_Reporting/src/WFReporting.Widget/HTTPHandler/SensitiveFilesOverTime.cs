/*
 * Each class here handles one widget request and turns an incoming HTTP request into a string
 * reply. A handler passes its request type to the WidgetBaseHandler constructor. On Execute, it
 * reads the "T" request value to build a new WFReporting object. It then calls the WFReporting
 * method that matches the widget, passing the day range, current time, user, widget id and the
 * request itself. Most handlers first parse the "SELECTION" value into a TreeSelection, while
 * CnCTotalCount and SuspiciousObjectList skip that step. Any exception inside Execute is caught,
 * and its message becomes the returned string, so the caller gets text either way.
 */
using System;


using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using System.Web;
using AlmeZo.CALLEDOR.Utilities.Reporting;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using static AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation.WFTMCMScope;

using log4net;

namespace AlmeZo.CALLEDOR.Utilities.WFReportingHandler
{
    /// <summary>
    /// Summary description for SensitiveFilesOverTime
    /// </summary>
    internal class SensitiveFilesOverTime : WidgetBaseHandler
    {
        /// <summary>
        /// Passing GetChartSensitiveFilesOverTime to the base constructor is what ties this handler
        /// to that request type; the body has nothing to set up.
        /// </summary>
        public SensitiveFilesOverTime() : base(WFRequestType.GetChartSensitiveFilesOverTime) {
            
        }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // HttpRequest's indexer searches the query string, form, cookies and server
                // variables in turn, and gives null when none holds "SELECTION". Enum.Parse then
                // throws on null. It also throws on a name that is not a TreeSelection member,
                // since the match is case-sensitive. Either way the catch below turns that into
                // the reply.
                TreeSelection Selection = (TreeSelection)Enum.Parse(typeof(TreeSelection), Request["SELECTION"]);
                // A fresh WFReporting is built on every call from the raw "T" value, so nothing
                // carries over between requests through this object.
                WFReporting clsWFHandler = new WFReporting(Request["T"]);
                return clsWFHandler.SensitiveFilesOverTime(DayRange, CurrentTime, CmUser, WID, Request, Selection);
            }
            catch (Exception ex)
            {
                // The reply here is only the exception text, so the caller cannot tell an error
                // reply from a data reply by its type alone.
                return ex.Message.ToString();
            }
        }

    }

    /// <summary>
    /// Top Sensitive Files Detected
    /// </summary>
    internal class TopSensitiveFilesDetected : WidgetBaseHandler
    {
        public TopSensitiveFilesDetected() : base(WFRequestType.GetChartTopSensitiveFilesDetected) {}

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // The selection is parsed inside the try, so a missing or bad "SELECTION" yields
                // the exception message instead of a chart.
                TreeSelection Selection = (TreeSelection)Enum.Parse(typeof(TreeSelection), Request["SELECTION"]);
                WFReporting clsWFHandler = new WFReporting(Request["T"]);
                return clsWFHandler.TopSensitiveFilesDetected(DayRange, CurrentTime, CmUser, WID, Request, Selection);
            }
            catch (Exception ex)
            {
                return ex.Message.ToString();
            }
        }
    }

    /// <summary>
    /// Top Sensitive Machines
    /// </summary>
    internal class TopSensitiveMachines : WidgetBaseHandler
    {
        public TopSensitiveMachines() : base(WFRequestType.GetChartTopSensitiveMachines) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // This follows the same parse-build-call order as the other chart handlers; only
                // the WFReporting method called differs.
                TreeSelection Selection = (TreeSelection)Enum.Parse(typeof(TreeSelection), Request["SELECTION"]);
                WFReporting clsWFHandler = new WFReporting(Request["T"]);
                return clsWFHandler.TopSensitiveMachines(DayRange, CurrentTime, CmUser, WID, Request, Selection);
            }
            catch (Exception ex)
            {
                return ex.Message.ToString();
            }
        }
    }

    internal class TopTemplateMatches : WidgetBaseHandler
    {
        public TopTemplateMatches() : base(WFRequestType.GetChartTopTemplateMatches) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // A missing "SELECTION" value stops this handler before WFReporting is ever built.
                TreeSelection Selection = (TreeSelection)Enum.Parse(typeof(TreeSelection), Request["SELECTION"]);
                WFReporting clsWFHandler = new WFReporting(Request["T"]);
                return clsWFHandler.TopTemplateMatches(DayRange, CurrentTime, CmUser, WID, Request, Selection);
            }
            catch (Exception ex)
            {
                return ex.Message.ToString();
            }
        }
    }

    internal class GetRuleList : WidgetBaseHandler
    {
        public GetRuleList() : base(WFRequestType.GetChartGetRuleList) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // The rule list is also scoped by the tree selection, so this request must carry
                // "SELECTION" like the chart requests.
                TreeSelection Selection = (TreeSelection)Enum.Parse(typeof(TreeSelection), Request["SELECTION"]);
                WFReporting clsWFHandler = new WFReporting(Request["T"]);
                return clsWFHandler.GetRuleList(DayRange, CurrentTime, CmUser, WID, Request, Selection);
            }
            catch (Exception ex)
            {
                return ex.Message.ToString();
            }
        }
    }

    #region Search Check S/T

    /// <summary>
    /// Get Channel List
    /// </summary>
    internal class GetChannelList : WidgetBaseHandler
    {
        /// <summary>
        /// Unlike the chart handlers, this one registers the plain GetChannelList request type,
        /// without the GetChart prefix.
        /// </summary>
        public GetChannelList() : base(WFRequestType.GetChannelList) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // Parsing the channel-list selection follows the same rules as the chart handlers,
                // with the same failure replies.
                TreeSelection Selection = (TreeSelection)Enum.Parse(typeof(TreeSelection), Request["SELECTION"]);
                WFReporting clsWFHandler = new WFReporting(Request["T"]);
                return clsWFHandler.GetChannelList(DayRange, CurrentTime, CmUser, WID, Request, Selection);
            }
            catch (Exception ex)
            {
                return ex.Message.ToString();
            }
        }
    }
    #endregion



    internal class CheckSt : WidgetBaseHandler
    {
        /// <summary>
        /// This handler is bound to the CheckSt request type and forwards to WFReporting.CheckSt
        /// with the parsed selection.
        /// </summary>
        public CheckSt() : base(WFRequestType.CheckSt) { }

        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                TreeSelection Selection = (TreeSelection)Enum.Parse(typeof(TreeSelection), Request["SELECTION"]);
                WFReporting clsWFHandler = new WFReporting(Request["T"]);
                return clsWFHandler.CheckSt(DayRange, CurrentTime, CmUser, WID, Request, Selection);
            }
            catch (Exception ex)
            {
                return ex.Message.ToString();
            }
        }
    }

    internal class CnCTotalCount : WidgetBaseHandler
    {
        public CnCTotalCount() : base(WFRequestType.GetCnCTotalCount) { }
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // No "SELECTION" is read here, so a request without it still reaches WFReporting;
                // only the "T" value is taken from the request directly.
                WFReporting clsWFHandler = new WFReporting(Request["T"]);
                // The request is still passed along, so WFReporting.CnCTotalCount can read other
                // request values itself.
                return clsWFHandler.CnCTotalCount(DayRange, CurrentTime, CmUser, WID, Request);
            }
            catch (Exception ex)
            {
                return ex.Message.ToString();
            }
        }
    }

    internal class SuspiciousObjectList : WidgetBaseHandler
    {
        public SuspiciousObjectList() : base(WFRequestType.GetSuspiciousObjectList) { }
        public override string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime, WFDayRange DayRange, string WID, string pageApInfo)
        {
            try
            {
                // Like CnCTotalCount, this handler skips the selection parse, so only the
                // WFReporting construction and call can throw.
                WFReporting clsWFHandler = new WFReporting(Request["T"]);
                return clsWFHandler.SuspiciousObjectList(DayRange, CurrentTime, CmUser, WID, Request);
            }
            catch (Exception ex)
            {
                // A failure while listing suspicious objects comes back as the exception message
                // in place of the list.
                return ex.Message.ToString();
            }
        }
    }

    internal class GetLog
    {
        public static void getlog(string message)
        {
        }
    }
}
