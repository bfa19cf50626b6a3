/*
 * Declares the enumerations shared by the report wizard code; some values are pinned explicitly,
 * so DataOnly is 3 rather than 2 and enUndefine is 99.
 */
using System;

using AlmeZo.CALLEDOR.Utilities.Configuration;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    #region enumerators
    public enum UnitStoreMode
    {
        Memory,
        Concrete
    }
    internal enum Orientaion { Series, Category, DataOnly = 3}

    public enum ChartSize { Small, Medium, Large}

    public enum enRowDataType
    {
        enString = 0,
        enNumber = 1,
        enDate = 2,
        enUndefine = 99
    }

    #endregion
}
