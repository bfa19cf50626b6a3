/*
 * Two named collection types: a string-keyed map of DataTables, and an ordered list of DataTables.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class DataTableMap : Dictionary<string, DataTable>
	{
	}
    public class DataTableCollection : Collection<DataTable>
	{
	}
}
