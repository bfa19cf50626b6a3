namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation
{
    /// <summary>The time range of a widget: the number of days up to the request's time (request field D).</summary>
    public enum WFDayRange
    {
        OneDay = 1,
        OneWeek = 7,
        TwoWeeks = 14,
        OneMonth = 30,
        ThreeMonths = 90
    }
}
