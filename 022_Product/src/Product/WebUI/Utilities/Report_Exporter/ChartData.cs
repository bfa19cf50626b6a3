/*
 * Holds the data for one report chart: category labels, axis titles, and named series of numbers,
 * each with its own colour array. Series are added through AddDataSet. A new name stores the
 * arrays as given, and a repeated name adds the new values into the stored ones. Series can be
 * read back by name, by position or as the whole dictionary. A name that is not present gives an
 * empty array, not null.
 */
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    public class ChartData : ContentData
    {
        public ChartData()
        {
            m_CategoryLabels = new string[0];
            m_SeriesNames = new string[0];
            m_CategoryTitle = string.Empty;
            m_SeriesTitle = string.Empty;
            m_ValueTitle = string.Empty;
            m_DataSet = new Dictionary<string, double[]>();
            m_DataSetColors = new Dictionary<string, string[]>();
        }

        public string[] CategoryLabel
        {
            get { return m_CategoryLabels; }
            set { m_CategoryLabels = value; }
        }

        public string CategoryTitle
        {
            get { return m_CategoryTitle; }
            set { m_CategoryTitle = value; }
        }

        public string SeriesTitle
        {
            get { return m_SeriesTitle; }
            set { m_SeriesTitle = value; }
        }

        public string ValueTitle
        {
            get { return m_ValueTitle; }
            set { m_ValueTitle = value; }
        }

        /// <summary>
        /// For a new series name, the arrays are stored by reference. For an existing name, the
        /// stored values are summed element by element and the colours are replaced. Example: a
        /// stored {1,2} plus value {3,4} gives {4,6}. The loop runs over the stored length, so
        /// value must be at least that long or indexing throws.
        /// </summary>
        public void AddDataSet(string seriesname, double[] value, string[] color)
        {
            if (!m_DataSet.ContainsKey(seriesname))
            {
                m_DataSet.Add(seriesname, value);
                m_DataSetColors.Add(seriesname, color);
            }
            else
            {
                double[] origin = m_DataSet[seriesname];
                for (int i = 0; i < origin.Length; ++i)
                {
                    origin[i] = origin[i] + value[i];
                }
                m_DataSet[seriesname] = origin;
                m_DataSetColors[seriesname] = color;
            }
        }

        /// <summary>
        /// Returns the stored array itself, so changes made by the caller change the chart data.
        /// </summary>
        public double[] GetValue(string seriesname)
        {
            if (m_DataSet.ContainsKey(seriesname))
                return m_DataSet[seriesname];
            else
                return new double[0];
        }

        public string[] GetColorValue(string seriesname)
        {
            if (m_DataSetColors.ContainsKey(seriesname))
                return m_DataSetColors[seriesname];
            else
                return new string[0];
        }

        public Dictionary<string, double[]> DataSet
        {
            get { return m_DataSet; }
            set { m_DataSet = value; }
        }

        /// <summary>
        /// Walks the keys in the same order SeriesNames lists them. Example: with keys A, B, C,
        /// index 1 gives "B". An index that is negative or past the end gives an empty string.
        /// </summary>
        public string SeriesNameAt(int index)
        {
            Dictionary<string, double[]>.KeyCollection keys = m_DataSet.Keys;
            int i=0;
            foreach (string key in keys)
            {
                if (i == index)
                {
                    return key;
                }
                i++;
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds a new array on each call, so changing it does not affect the stored series.
        /// </summary>
        public string[] SeriesNames
        {
            get
            {
                Dictionary<string, double[]>.KeyCollection keys = m_DataSet.Keys;
                string[] values = new string[keys.Count];
                int i = 0;
                foreach (string k in keys)
                {
                    values[i++] = k;
                }
                return values;
            }
        }

        public int SeriesCount
        {
            get { return m_DataSet.Count; }
        }

        private string[] m_CategoryLabels;
        private string m_CategoryTitle;

        private string[] m_SeriesNames;
        private string m_SeriesTitle;

        private Dictionary<string, double[]> m_DataSet;
        /// <summary>
        /// Keyed by the same series names as m_DataSet, and kept in step with it by AddDataSet.
        /// </summary>
        private Dictionary<string, string[]> m_DataSetColors;

        private string m_ValueTitle;

    }
}
