/*
 * Picks the rows of a grid unit's stored query result to show, as indexes into the file's
 * VIEW/ITEM elements. When the unit's data property is filtered and its first sorted field (lowest
 * SortedRank) is among fieldIds, the rows are ranked by that field and the property's TopN kept;
 * otherwise every index is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// The rows of a grid unit's query result (VIEW/ITEM in the result file) that the unit shows: with a filtering
    /// data property, the top N rows by the unit's sorted field in the property's order, else all.
    /// </summary>
    public class GridTopNRowIndexCollector
    {
        private readonly string m_InstId;
        private readonly string m_ResultFile;

        public GridTopNRowIndexCollector(string instId, string resultFile, UITranslator translator, UIMetaQuery uiMeta)
        {
            m_InstId = instId;
            m_ResultFile = resultFile;
        }

        public Array GetTopNRowIndexArray(ref ContentUnit unit, ref string[] fieldIds)
        {
            XmlDocument result = new XmlDocument();
            result.XmlResolver = null;
            result.Load(m_ResultFile);
            XmlNodeList items = result.SelectNodes("//VIEW/ITEM");
            int[] rows = Enumerable.Range(0, items.Count).ToArray();

            Property property = unit.GetProperties(FieldType.Data);
            ReportField sorted = unit.DataField.Concat(unit.CategoryField).Where(f => f.IsSortedField).OrderBy(f => f.SortedRank).FirstOrDefault();
            // A sorted field that is not among fieldIds gives -1, and then all rows are returned.
            int column = sorted == null ? -1 : Array.IndexOf(fieldIds, sorted.Name);
            if (property == null || !property.IsFiltered || column < 0)
            {
                return rows;
            }

            Func<int, string> value = row => items[row].SelectNodes("FIELD")[column].InnerText;
            double number;
            // Values compare as numbers only when every row's value parses with the invariant
            // culture, so "9" sorts before "10"; one non-numeric value makes the whole column
            // compare as culture-aware text, where "10" comes before "9".
            bool numeric = rows.All(r => double.TryParse(value(r), NumberStyles.Float, CultureInfo.InvariantCulture, out number));
            IComparer<string> order = numeric
                ? Comparer<string>.Create((a, b) => double.Parse(a, CultureInfo.InvariantCulture).CompareTo(double.Parse(b, CultureInfo.InvariantCulture)))
                : (IComparer<string>)StringComparer.CurrentCulture;
            IEnumerable<int> ranked = property.OrderBy == OrderType.DESC ? rows.OrderByDescending(value, order) : rows.OrderBy(value, order);
            // Sorting the kept rows by index again returns them in file order: values 5, 20, 3
            // with DESC and TopN 2 rank rows 1, 0, returned as 0, 1.
            return ranked.Take(property.TopN).OrderBy(r => r).ToArray();
        }
    }
}
