namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// The event-log report types of earlier consoles, whose period MyReportTableProvider shows as dates only.
    /// This database holds none of them: its report types are ReportType.Onetime and Schedule.
    /// </summary>
    public static class ReportTable
    {
        public enum ReportType
        {
            ReportForEvents = 2,
            ReportForExceptionEvents = 3
        }
    }
}
