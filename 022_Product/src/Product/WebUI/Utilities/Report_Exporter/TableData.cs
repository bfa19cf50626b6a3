using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// The data of a pivot (dynamic) table unit: values summed under keys "category1$category2$series"
    /// (a part that is not there is the empty word), the first categories in the order they came with their
    /// second categories, and the column (series) names.
    /// </summary>
    public class TableData : ContentData
    {
        private readonly Dictionary<string, double> m_Values = new Dictionary<string, double>();
        private readonly Dictionary<string, List<string>> m_CategoryMapping = new Dictionary<string, List<string>>();
        private readonly List<string> m_FirstCategories = new List<string>();

        public TableData() { }

        public string CategoryTitle { get; set; }
        public string SeriesTitle { get; set; }
        public string SubCategoryTitle { get; set; }
        public string DataTitle { get; set; }

        public string[] TableColunmNames { get; set; }

        public int TableColumnCount
        {
            get { return TableColunmNames == null ? 0 : TableColunmNames.Length; }
        }

        /// <summary>The first categories, each with its second categories.</summary>
        public IDictionary<string, List<string>> CategoryMapping
        {
            get { return m_CategoryMapping; }
        }

        /// <summary>Adds a first category and, unless empty, a second category under it.</summary>
        public void AddMappingByItem(string category, string subCategory)
        {
            List<string> subCategories;
            if (!m_CategoryMapping.TryGetValue(category, out subCategories))
            {
                subCategories = new List<string>();
                m_CategoryMapping[category] = subCategories;
                m_FirstCategories.Add(category);
            }
            if (!string.IsNullOrEmpty(subCategory) && !subCategories.Contains(subCategory))
            {
                subCategories.Add(subCategory);
            }
        }

        public void AddValue(string key, double value)
        {
            double sum;
            m_Values.TryGetValue(key, out sum);
            m_Values[key] = sum + value;
        }

        /// <summary>The sum under the key; 0 when nothing was added.</summary>
        public double GetValue(string key)
        {
            double value;
            m_Values.TryGetValue(key, out value);
            return value;
        }

        public string[] FirstCategoryNameList
        {
            get { return m_FirstCategories.ToArray(); }
        }

        public int FirstCategoryCount
        {
            get { return m_FirstCategories.Count; }
        }

        public string[] GetSecondCategory(string category)
        {
            List<string> subCategories;
            return m_CategoryMapping.TryGetValue(category, out subCategories) ? subCategories.ToArray() : new string[0];
        }
    }
}
