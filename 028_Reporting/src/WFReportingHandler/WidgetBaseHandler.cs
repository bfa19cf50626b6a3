/*
 * Base of the widget handlers: a subclass gives its request type to the constructor, and
 * WFReportingHandler, which makes one instance of each concrete subclass, keys its map by
 * RequestType.
 */
using System;
using System.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WFCommader;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;

namespace AlmeZo.CALLEDOR.Utilities.WFReportingHandler
{
    /// <summary>The handler of one widget request type.</summary>
    public abstract class WidgetBaseHandler : IWFCommander
    {
        private WFRequestType m_requestType;

        /// <summary>
        /// A subclass needs a public parameterless constructor that calls this one, or
        /// Activator.CreateInstance fails when the handler map is built.
        /// </summary>
        protected WidgetBaseHandler(WFRequestType requestType)
        {
            m_requestType = requestType;
        }

        public WFRequestType RequestType
        {
            get { return m_requestType; }
        }

        public abstract string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                                       WFDayRange DayRange, string WID, string pageApInfo);
    }
}
