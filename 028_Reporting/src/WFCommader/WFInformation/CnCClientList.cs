using System;
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation
{
    /// <summary>The clients that one day's C&amp;C callbacks affected.</summary>
    public class CnCClientList
    {
        public DateTime date;
        public int iRemainingCount;
        public int iTotalCount;
        public List<string> affectedClient = new List<string>();
    }
}
