/*
 * Holds chart layout and colours read from a style XML document. StyleSheet parses the Style/Size,
 * Background, Title, Plotarea, Legend and ImageMap elements into its own fields and into shared
 * PlotInfo, TitleInfo and Legend objects, which callers read back through properties. A width
 * percentage and a height percentage scale the pixel sizes. The width percentage also picks one of
 * three fixed layout presets, or, when it is zero or negative, a layout derived proportionally
 * from the pixel size. The chosen preset then drives the label and legend height helpers.
 * ReadSheet runs at construction and again on ResetSheet, so the percentages must be set before it
 * reads the size.
 */
using System;
using System.Xml;
using System.Globalization;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ReportWizard
{
    /// <summary>
    /// Plot area box and colours; Left, Top, Width and Height are overwritten by each size preset
    /// and by SetByPixel, so these defaults remain only when neither runs.
    /// </summary>
    public class PlotInfo
    {
        public int Left = 0;
        public int Top = 0;
        public int BgColor = 0x000000;
        public int AltBgColor = -1;
        public int EdgeColor = -1;
        public int Width = 600;
        public int Height = 450;
    }

    /// <summary>
    /// Legend placement, orientation and font; Vertiacl is set only from the Legend style
    /// attribute, while Left, Top and FontSize come from the size layout.
    /// </summary>
    public class Legend
    {
        public int Left = 0;
        public int Top = 0;
        public bool Vertiacl = false;
        public int BgColor = 0x000000;
        public string Font = "";
        public double FontSize = 9;
        public int EdgeColor = -1;
    }

    /// <summary>
    /// Title font and colours; FontSize is replaced by the size layout, while Font, Color and
    /// BgColor come only from the Title element.
    /// </summary>
    public class TitleInfo
    {
        public int Left = 0;
        public int Top = 0;
        public int Color = 0x000000;
        public int BgColor = 0;
        public string Font = "";
        public double FontSize = 10;
        public int EdgeColor = -1;
    }

    /// <summary>
    /// The TitleInfo, PlotInfo and Legend objects returned by its properties are the same instances
    /// that later resets write into, unless a setter replaces them.
    /// </summary>
    public class StyleSheet
    {
        /// <summary>
        /// Kept so that ResetSheet can parse the same document again with new percentages.
        /// </summary>
        private XmlDocument styleDoc; // Dom tree content.
        // Variable which array target object by a unmatched percentage.
        private double m_WidthPercent = 1;
        /// <summary>
        /// Both percentages start at 1, so the constructor's first read keeps the XML sizes
        /// unscaled; 0.5 would halve a width of 600 to 300.
        /// </summary>
        private double m_HeightPercent = 1;
        // World cordanate
        private int m_WidthPixel;
        /// <summary>
        /// Stays 0 until a Size element, a preset or a reset sets it.
        /// </summary>
        private int m_HeightPixel;
        private int m_BgColor;
        private int m_EdgeColor;
        private TitleInfo m_TitleInfo;
        private PlotInfo m_PlotInfo;
        private Legend m_Legend;
        private string m_MapUrl;
        private string m_MapTitle;
        private string m_QueryFormat;
        private string m_Message;
        /// <summary>
        /// Selects the label and legend height formulas; it stays Large when no preset has run, and
        /// SetByPixel leaves it unchanged.
        /// </summary>
        private ChartSize mySize = ChartSize.Large;

        public StyleSheet(XmlDocument doc)
        {
            styleDoc = doc;
            // The three info objects must exist before ReadSheet runs, because it writes into
            // them.
            m_PlotInfo = new PlotInfo();
            m_Legend = new Legend();
            m_TitleInfo = new TitleInfo();

            ReadSheet();
        }

        /// <summary>
        /// Rereads the whole document with new percentages; fields whose attributes are absent keep
        /// their current values because ReadSheet never clears them, and the size is recomputed
        /// only when a Size element exists.
        /// </summary>
        public void ResetSheet(double widthPercent, double heightPercent)
        {
            m_WidthPercent = widthPercent;
            m_HeightPercent = heightPercent;
            ReadSheet();
        }

        #region Getter/Setter
        public int Width
        {
            get { return m_WidthPixel; }
            // The stored pixel count is already scaled: with a width percentage of 0.5, setting
            // 800 stores 400. Convert.ToInt32 rounds halves to even, so 301 gives 150.
            set { m_WidthPixel = Convert.ToInt32(m_WidthPercent * value); }
        }

        public int Height
        {
            get { return m_HeightPixel; }
            // Scaled by the height percentage in the same way as Width.
            set { m_HeightPixel = Convert.ToInt32(m_HeightPercent * value); }
        }

        public int BgColor
        {
            get { return m_BgColor; }
            set { m_BgColor = value; }
        }

        public int EdgeColor
        {
            get { return m_EdgeColor; }
            set { m_EdgeColor = value; }
        }

        public TitleInfo TitleInfos
        {
            get { return m_TitleInfo; }
            set { m_TitleInfo = value; }
        }

        public PlotInfo PlotAreaInfo
        {
            get { return m_PlotInfo; }
            set { m_PlotInfo = value; }
        }

        public Legend LegendInfo
        {
            get { return m_Legend; }
            set { m_Legend = value; }
        }

        public string ImageMapTitle
        {
            get { return m_MapTitle; }
            set { m_MapTitle = value; }
        }

        public string ImageMapURL
        {
            get { return m_MapUrl; }
            set { m_MapUrl = value; }
        }

        public string ImageMapQueryFormat
        {
            get { return m_QueryFormat; }
            set { m_QueryFormat = value; }
        }

        /// <summary>
        /// Set only when ReadSheet catches a NullReferenceException; otherwise null.
        /// </summary>
        public string ErrorMessage
        {
            get { return m_Message; }
        }
        #endregion

        /// <summary>
        /// Scales the current pixel size by the new percentages, which compounds with any earlier
        /// scaling (600 at 0.5, then 0.5 again, gives 150), then chooses a layout. A preset
        /// replaces the scaled size, so the scaled values survive only when the width percentage is
        /// zero or negative.
        /// </summary>
        public void ResetSize(double widthPercent, double heightPercent)
        {
            m_WidthPercent = widthPercent;
            m_HeightPercent = heightPercent;

            m_WidthPixel = RecountByWidthPercentage(m_WidthPixel);
            m_HeightPixel = RecountByHeightPercentage(m_HeightPixel);
            ResetSize();
        }

        /// <summary>
        /// Works like the percentage overload but starts from the given unscaled pixel size, so
        /// repeated calls do not compound.
        /// </summary>
        public void ResetSize(int width, int heigh, double widthPercent, double heightPercent)
        {
            m_WidthPixel = width;
            m_HeightPixel = heigh;

            m_WidthPercent = widthPercent;
            m_HeightPercent = heightPercent;
            m_WidthPixel = RecountByWidthPercentage(m_WidthPixel);
            m_HeightPixel = RecountByHeightPercentage(m_HeightPixel);
            ResetSize();
            
        }


        // Special for HTML view mode
        public void ResetPixel(int width, int heigh)
        {
            // Always uses the proportional layout whatever the percentages are, so the scaled size
            // is kept rather than replaced by a preset; mySize is left as it was.
            m_WidthPixel = width;
            m_HeightPixel = heigh;

            m_WidthPixel = RecountByWidthPercentage(m_WidthPixel);
            m_HeightPixel = RecountByHeightPercentage(m_HeightPixel);
            SetByPixel();

        }


        /// <summary>
        /// Picks a preset from the width percentage alone: 0.7 and above is Large, 0.4 up to 0.7 is
        /// Medium, and above 0 up to 0.4 is Small; for example 0.5 yields Medium at 360 by 450.
        /// Zero or negative percentages fall through to SetByPixel, whose sizes then come from the
        /// current pixel values.
        /// </summary>
        private void ResetSize()
        {
            if (m_WidthPercent >= 0.7)
            {
                SetLarge();
            }
            else if (m_WidthPercent >= 0.4 && m_WidthPercent < 0.7)
            {
                SetMedium();
            }
            else if (m_WidthPercent > 0 && m_WidthPercent < 0.4)
            {
                SetSmall();
            }
            else
            {
                SetByPixel();
            }


        }


        /// <summary>
        /// Derives the layout from the current pixel size. For 800 by 500 at width percentage 1,
        /// the plot starts at 55,25 and is 700 by 300, the title font is 10, and the legend sits at
        /// 55,400 with font 9. Fonts grow with the width percentage, not with the pixel width.
        /// </summary>
        private void SetByPixel()
        {
            double dOtherOffset = 0.05;
            double dPlotWidth = 0.9;
            double dPlotHeight = 0.6;

            m_PlotInfo.Left = 15 + Convert.ToInt32(m_WidthPixel * dOtherOffset);
            m_PlotInfo.Top = Convert.ToInt32(m_HeightPixel * dOtherOffset);
            m_PlotInfo.Width = Convert.ToInt32(m_WidthPixel * dPlotWidth) - 20;
            m_PlotInfo.Height = Convert.ToInt32(m_HeightPixel * dPlotHeight);

            m_TitleInfo.FontSize = 5 + RecountDoubleByWidthPercentage(5);
            m_Legend.Left = m_PlotInfo.Left;
            m_Legend.Top = Convert.ToInt32(m_HeightPixel * 0.8);
            m_Legend.FontSize = 4 + RecountDoubleByWidthPercentage(5);
        }

        /// <summary>
        /// Fixed layouts overwrite the pixel size, so any scaled size from the XML or from a reset
        /// is discarded; the three presets differ only in these constants.
        /// </summary>
        private void SetSmall()
        {
            mySize = ChartSize.Small;
            m_WidthPixel = 260;
            m_HeightPixel = 350;
            m_TitleInfo.FontSize = 8.0;
            m_PlotInfo.Left = 35;
            m_PlotInfo.Top = 20;
            m_PlotInfo.Width = 180;
            m_PlotInfo.Height = 180;
            m_Legend.FontSize = 7.0;
            m_Legend.Left = 10;
            m_Legend.Top = 270;
        }

        private void SetMedium()
        {
            mySize = ChartSize.Medium;
            m_WidthPixel = 360;
            m_HeightPixel = 450;
            m_TitleInfo.FontSize = 9.0;
            m_PlotInfo.Left = 30;
            m_PlotInfo.Top = 25;
            m_PlotInfo.Width = 300;
            m_PlotInfo.Height = 260;
            m_Legend.FontSize = 8.0;
            m_Legend.Left = 10;
            m_Legend.Top = 270;

        }

        private void SetLarge()
        {
            mySize = ChartSize.Large;
            m_WidthPixel = 750;
            m_HeightPixel = 600;
            m_TitleInfo.FontSize = 10.0;
            m_PlotInfo.Left = 30;
            m_PlotInfo.Top = 30;
            m_PlotInfo.Width = 675;
            m_PlotInfo.Height = 450;
            m_Legend.FontSize = 9.0;
            m_Legend.Left = 10;
            m_Legend.Top = 510;

        }

        /// <summary>
        /// Returns a height proportional to the item count, using the factor of the current preset;
        /// 10 items give 62 for Small, 82 for Medium, and 84 for Large or any other value.
        /// </summary>
        public int GetLabelHeight(int MaxItemNum)
        {
            switch (mySize)
            {
                case ChartSize.Small:
                    return Convert.ToInt32(MaxItemNum * 6.2);
                case ChartSize.Medium:
                    return Convert.ToInt32(MaxItemNum * 8.2);
                case ChartSize.Large:
                    return Convert.ToInt32(MaxItemNum * 8.4);
                default:
                    return Convert.ToInt32(MaxItemNum * 8.4);
            }
        }


        /// <summary>
        /// Large lays out two legend entries per row, which is why GetLegendHeight halves the count
        /// for Large.
        /// </summary>
        public int NumOfLegendPerRow
        {
            get
            {
                switch (mySize)
                {
                    case ChartSize.Small:
                    case ChartSize.Medium:
                        return 1;
                    case ChartSize.Large:
                        return 2;
                    default:
                        return 2;
                }
            }
        }

        /// <summary>
        /// Height is a per-row step plus padding: 5 items give 70 for Small and 85 for Medium. For
        /// Large the count is halved with integer division, so 5 items become 2 rows and give 60,
        /// and a single item gives 30.
        /// </summary>
        public int GetLegendHeight(int MaxItemNum)
        {
            int itemNum = MaxItemNum;
            switch (mySize)
            {
                case ChartSize.Small:
                    return Convert.ToInt32(itemNum * 10) + 20;
                case ChartSize.Medium:
                    return Convert.ToInt32(itemNum * 13) + 20;
                case ChartSize.Large:
                    itemNum = itemNum / 2;
                    return Convert.ToInt32(itemNum * 15) + 30;
                default:
                    itemNum = itemNum / 2;
                    return Convert.ToInt32(itemNum * 15) + 30;
            }
        }

        #region Local functions

        // Redelegate color and size.
        private void ReadSheet()
        {
            // Does nothing for an empty document or one whose root element is not Style; the paths
            // below are relative to the document, so Style must be the root.
            if (styleDoc.OuterXml.Length > 0 && styleDoc.SelectSingleNode("Style") != null)
            {
                try
                {
                    // Retrieve size.
                    XmlNode retNode = styleDoc.SelectSingleNode("Style/Size");
                    if (retNode != null)
                    {
                        if (retNode.Attributes["width"] != null)
                        {
                            // Sizes are parsed as integers and scaled by the current percentages
                            // before ResetSize chooses a layout; a non-integer value throws
                            // FormatException, which the catch below does not handle.
                            m_WidthPixel = RecountByWidthPercentage(retNode.Attributes["width"].Value);
                        }
                        if (retNode.Attributes["height"] != null)
                        {
                            m_HeightPixel = RecountByHeightPercentage(retNode.Attributes["height"].Value);
                        }
                        // Runs even when neither attribute is present, so a bare Size element
                        // still applies the layout for the current width percentage.
                        ResetSize();
                    }

                    // Retrieve background information. Include: bgcolor, edgecolor
                    retNode = styleDoc.SelectSingleNode("Style/Background");
                    if (retNode != null)
                    {
                        if (retNode.Attributes["bgcolor"] != null)
                        {
                            // Colours are hex digits without a prefix, since AllowHexSpecifier
                            // accepts neither 0x nor #; for example FF0000 parses to 16711680.
                            m_BgColor = int.Parse(retNode.Attributes["bgcolor"].Value, NumberStyles.AllowHexSpecifier);
                        }
                        if (retNode.Attributes["edgecolor"] != null)
                        {
                            m_EdgeColor = int.Parse(retNode.Attributes["edgecolor"].Value, NumberStyles.AllowHexSpecifier);
                        }
                    }
                    
                    // Retrieve Title information, include: font, color, bgcolor
                    retNode = styleDoc.SelectSingleNode("Style/Title");
                    if (retNode != null)
                    {
                        if (retNode.Attributes["font"] != null)
                        {
                            m_TitleInfo.Font = retNode.Attributes["font"].Value;
                        }
                        if (retNode.Attributes["color"] != null)
                        {
                            m_TitleInfo.Color = int.Parse(retNode.Attributes["color"].Value, NumberStyles.AllowHexSpecifier);
                        }
                        if (retNode.Attributes["bgcolor"] != null)
                        {
                            m_TitleInfo.BgColor = int.Parse(retNode.Attributes["bgcolor"].Value, NumberStyles.AllowHexSpecifier);
                        }
                    }

                    // Retrieve plotarea information. include: altbgcolor, bgcolor, edgecolor
                    retNode = styleDoc.SelectSingleNode("Style/Plotarea");
                    if (retNode != null)
                    {
                        if (retNode.Attributes["altbgcolor"] != null)
                        {
                            m_PlotInfo.AltBgColor = int.Parse(retNode.Attributes["altbgcolor"].Value, NumberStyles.AllowHexSpecifier);
                        }
                        if (retNode.Attributes["bgcolor"] != null)
                        {
                            m_PlotInfo.BgColor = int.Parse(retNode.Attributes["bgcolor"].Value, NumberStyles.AllowHexSpecifier);
                        }
                        if (retNode.Attributes["edgecolor"] != null)
                        {
                            m_PlotInfo.EdgeColor = int.Parse(retNode.Attributes["edgecolor"].Value, NumberStyles.AllowHexSpecifier);
                        }
                    }

                    // Retrieve legend information. include: vertical, font, bgcolor, edgecolor
                    retNode = styleDoc.SelectSingleNode("Style/Legend");
                    if (retNode != null)
                    {
                        if (retNode.Attributes["style"] != null)
                        {
                            // Matching ignores case; any other style value leaves the current
                            // orientation unchanged.
                            if (retNode.Attributes["style"].Value.ToUpper() == "VERTICAL")
                            {
                                m_Legend.Vertiacl = true;
                            }
                            else if (retNode.Attributes["style"].Value.ToUpper() == "HORIZONTAL")
                            {
                                m_Legend.Vertiacl = false;
                            }
                        }
                        if (retNode.Attributes["font"] != null)
                        {
                            m_Legend.Font = retNode.Attributes["font"].Value;
                        }
                        if (retNode.Attributes["bgcolor"] != null)
                        {
                            m_Legend.BgColor = int.Parse(retNode.Attributes["bgcolor"].Value, NumberStyles.AllowHexSpecifier);
                        }
                        if (retNode.Attributes["edgecolor"] != null)
                        {
                            m_Legend.EdgeColor = int.Parse(retNode.Attributes["edgecolor"].Value, NumberStyles.AllowHexSpecifier);
                        }
                    }

                    // Retrieve image map information, include : url url, title, queryformat
                    retNode = styleDoc.SelectSingleNode("Style/ImageMap");
                    if (retNode != null)
                    {
                        if (retNode.Attributes["url"] != null)
                        {
                            m_MapUrl = retNode.Attributes["url"].Value;
                        }
                        if (retNode.Attributes["title"] != null)
                        {
                            m_MapTitle = retNode.Attributes["title"].Value;
                        }
                        if (retNode.Attributes["queryformat"] != null)
                        {
                            m_QueryFormat = retNode.Attributes["queryformat"].Value;
                        }
                    }

                }
                catch (NullReferenceException e)
                {
                    // Only this exception type records ErrorMessage before propagating; parse
                    // errors pass through without setting it.
                    m_Message = e.Message;
                    throw e;
                }
            }
        }

        /// <summary>
        /// Integer scaling helpers for stored sizes; results round through Convert.ToInt32.
        /// </summary>
        private int RecountByWidthPercentage(int value)
        {
            return Convert.ToInt32(value * m_WidthPercent);
        }

        private int RecountByHeightPercentage(int value)
        {
            return Convert.ToInt32(value * m_HeightPercent);
        }

        /// <summary>
        /// Parses the raw attribute text first, so it must be a whole number.
        /// </summary>
        private int RecountByWidthPercentage(string xmlValue)
        {
            return Convert.ToInt32(int.Parse(xmlValue) * m_WidthPercent);
        }

        private int RecountByHeightPercentage(string xmlValue)
        {
            return Convert.ToInt32(int.Parse(xmlValue) * m_HeightPercent);
        }

        /// <summary>
        /// Used for font sizes, where fractional results are kept; 5 at a width percentage of 0.5
        /// gives 2.5.
        /// </summary>
        private double RecountDoubleByWidthPercentage(int value)
        {
            return Convert.ToDouble(value * m_WidthPercent);
        }

        private double RecountDoubleByHeightPercentage(int value)
        {
            return Convert.ToDouble(value * m_HeightPercent);
        }

        #endregion

    }
}
