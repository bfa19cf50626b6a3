/*
 * A plain list of HiddenField entries with no added members.
 */
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public class HiddenFieldSet : List<HiddenField>
    {
    }
}
