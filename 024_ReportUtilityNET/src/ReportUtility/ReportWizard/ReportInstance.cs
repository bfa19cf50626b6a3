/*
 * Holds one generated report run: its IDs, name, issuer, output format, attachment flag and
 * covered date range. Both filling constructors stamp SubmittedTime with the local time.
 */
using System;


namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    public class ReportInstance
    {
        public string ID;
        public string Name;
        public DateTime DateFrom;
        public DateTime DateTo;
        public string Recipients;
        public bool IsAttached;
        public string Issuer;
        public string[] EntityInfos;
        /// <summary>
        /// Set from the subid argument, while ID holds the id argument.
        /// </summary>
        public string ReportID;
        public OutputFormat Format;
        public bool IsUseCalendarDay;
        public string NotifictionSubject;
        public string NotifictionBody;
        public DateTime SubmittedTime;

        public ReportInstance()
		{
		}
        /// <summary>
        /// Takes the format as an int and casts it to OutputFormat with no range check. Otherwise
        /// it matches the OutputFormat overload below.
        /// </summary>
        public ReportInstance(string id, string subid, string name, string issuer, int format, bool isattache, DateTime from, DateTime to)
        {
            ID = id;
            ReportID = subid;
            Name = name;
            Issuer = issuer;
            Format = (OutputFormat)format;
            IsAttached = isattache;
            DateFrom = from;
            DateTo = to;
            SubmittedTime = System.DateTime.Now;
        }
        public ReportInstance(string id, string subid, string name, string issuer, OutputFormat format, bool isattache, DateTime from, DateTime to)
        {
            ID = id;
            ReportID = subid;
            Name = name;
            Issuer = issuer;
            Format = format;
            IsAttached = isattache;
            DateFrom = from;
            DateTo = to;
            SubmittedTime = System.DateTime.Now;
        }
    }
}
