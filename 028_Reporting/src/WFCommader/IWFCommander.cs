using System;
using System.Web;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership;
using AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation;

namespace AlmeZo.CALLEDOR.Utilities.WFCommader
{
    /// <summary>A widget request's handler: gives the widget's chart XML or JSON.</summary>
    public interface IWFCommander
    {
        string Execute(HttpRequest Request, CALLEDOR_MembershipUser CmUser, DateTime CurrentTime,
                       WFDayRange DayRange, string WID, string pageApInfo);
    }
}
