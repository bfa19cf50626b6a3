/*
 * Fills an Excel template with query rows and writes the result to a new .xls file. render opens
 * the template at TemplatePath, writes every reader row as translated text cells into the sheet
 * named by Range, and collects five known columns of each row into DLPLogRecord objects. Those
 * records, regrouped by DLPLogRecord.groupByTemplateTop5, are then written to a sheet named
 * DataSource with an extra formula column, and the workbook is saved to FilePath.
 * ConvertNumToColString turns a zero-based column index into the Excel column letters that formula
 * needs.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System;
    using System.Xml.Serialization;
    using System.IO;
    using NPOI.HPSF;
    using NPOI.HSSF.UserModel;
    using NPOI.HSSF.Util;
    using NPOI.POIFS.FileSystem;
    using NPOI.SS.UserModel;
    using NPOI.SS.Util;
    using NPOI.Util;

    public class XlsTemplateRenderer
    {
        private string m_serializedFilePath;
        private string m_rendererRange;
        private IResultTranslator m_translator;
        private string m_templatePath;

        /// <summary>
        /// Range is later used as a sheet name in render, not as a cell range.
        /// </summary>
        public XlsTemplateRenderer(string filePath, string range, IResultTranslator translator, string templatePath)
        {
            m_serializedFilePath = filePath;
            m_rendererRange = range;
            m_translator = translator;
            m_templatePath = templatePath;
        }

        #region Properties

        public string FilePath
        {
            get
            {
                return m_serializedFilePath;
            }
            set
            {
                m_serializedFilePath = value;
            }
        }

        public string Range
        {
            get
            {
                return m_rendererRange;
            }
        }

        public IResultTranslator Translator
        {
            get
            {
                return m_translator;
            }
            set
            {
                m_translator = value;
            }
        }

        public string TemplatePath
        {
            get
            {
                return m_templatePath;
            }
            set
            {
                m_templatePath = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns true or throws; both streams are declared outside the try so the finally block
        /// can close them.
        /// </summary>
        public bool render(object reader)
        {
            bool ret = true;

            FileStream fileStream = null;
            FileStream templateFile = null;
            try
            {
                // The reader argument must be a DbDataReader; otherwise dbReader is null and its
                // first use throws.
                DbDataReader dbReader = reader as DbDataReader;
                // The template is opened read-only and stays open until the finally block; output
                // goes to a separate file, so the template itself is not changed.
                templateFile = new FileStream(TemplatePath, FileMode.Open, FileAccess.Read);
                HSSFWorkbook xls = new HSSFWorkbook(templateFile);

                ((HSSFWorkbook)xls).DocumentSummaryInformation = NPOI.HPSF.PropertySetFactory.CreateDocumentSummaryInformation();
                ((HSSFWorkbook)xls).DocumentSummaryInformation.Company = "Contoso";

                ((HSSFWorkbook)xls).SummaryInformation = NPOI.HPSF.PropertySetFactory.CreateSummaryInformation();
                ((HSSFWorkbook)xls).SummaryInformation.Subject = "DLP Log Report";

                ISheet sheet = xls.GetSheet(Range);

                // -1 marks a column not found; no column index equals -1, so a missing column
                // leaves its record field empty.
                int iIndex_ID = -1;
                int iIndex_User = -1;
                int iIndex_Channel = -1;
                int iIndex_Template = -1;
                int iIndex_Time = -1;
                // Matches exact, case-sensitive column names; if a name repeats, the last matching
                // index wins.
                for (int i = 0; i < dbReader.FieldCount; i++)
                {
                    string strValue = dbReader.GetName(i);
                    if ("SummarytoExportDLP_ID".Equals(strValue))
                    {
                        iIndex_ID = i;
                    }
                    else if ("SummarytoExportDLP_Account".Equals(strValue))
                    {
                        iIndex_User = i;
                    }
                    else if ("SummarytoExportDLP_Channel".Equals(strValue))
                    {
                        iIndex_Channel = i;
                    }
                    else if ("SummarytoExportDLP_TemplateName".Equals(strValue))
                    {
                        iIndex_Template = i;
                    }
                    else if ("SummarytoExportDLP_LogGenerationTime".Equals(strValue))
                    {
                        iIndex_Time = i;
                    }
                }

                // 500 is only the initial capacity; the list grows as needed.
                List<DLPLogRecord> listLog = new List<DLPLogRecord>(500);
                int rowIndex = 0;
                // Data starts at sheet row 1, leaving row 0 of the template as it is; afterwards
                // rowIndex equals the number of rows read.
                while (dbReader.Read())
                {
                    rowIndex++;
                    sheet.CreateRow(rowIndex);

                    string strID = string.Empty;
                    string strUser = string.Empty;
                    string strChannel = string.Empty;
                    string strTemplate = string.Empty;
                    string strTime = string.Empty;

                    for (int j = 0; j < dbReader.FieldCount; j++)
                    {
                        Type t = dbReader.GetFieldType(j);

                        sheet.GetRow(rowIndex).CreateCell(j);
                        string strCellValue = string.Empty;
                        // All three branches store text cells; only the conversion differs, with
                        // non-null booleans turned into 1 or 0 before translation.
                        if (typeof(System.Int32) == t)
                        {
                            strCellValue = Translator.GetValueDisplayNameByValue(dbReader.GetName(j), dbReader[j].ToString());
                            sheet.GetRow(rowIndex).GetCell(j).SetCellValue(strCellValue);
                        }
                        else if (typeof(bool) == t && !dbReader.IsDBNull(j))
                        {
                            strCellValue = Translator.GetValueDisplayNameByValue(dbReader.GetName(j), Convert.ToInt32(dbReader.GetBoolean(j)).ToString());
                            sheet.GetRow(rowIndex).GetCell(j).SetCellValue(strCellValue);
                        }
                        else
                        {
                            strCellValue = Translator.GetValueDisplayNameByValue(dbReader.GetName(j), dbReader[j].ToString());
                            sheet.GetRow(rowIndex).GetCell(j).SetCellValue(strCellValue);
                        }

                        // The record receives the translated text, not the raw value.
                        if (j == iIndex_ID)
                        {
                            strID = strCellValue;
                        }
                        else if (j == iIndex_User)
                        {
                            strUser = strCellValue;
                        }
                        else if (j == iIndex_Channel)
                        {
                            strChannel = strCellValue;
                        }
                        else if (j == iIndex_Template)
                        {
                            strTemplate = strCellValue;
                        }
                        else if (j == iIndex_Time)
                        {
                            strTime = strCellValue;
                        }
                    }

                    // Each record keeps the sheet row its data was written to.
                    listLog.Add(new DLPLogRecord(strID, strUser, strChannel, strTemplate, strTime, rowIndex));
                }

                // rowIndex 0 means the reader returned no rows; in that case row 1 of the sheet is
                // removed.
                if (rowIndex == 0)
                {
                    sheet.RemoveRow(sheet.GetRow(1));
                }
                sheet.ForceFormulaRecalculation = true;

                // Reset so that DataSource rows also start at row 1.
                rowIndex = 0;
                List<KeyValuePair<string, List<DLPLogRecord>>> listLogGroupByTop5 = DLPLogRecord.groupByTemplateTop5(listLog);
                ISheet dataSourceSheet = xls.GetSheet("DataSource");
                foreach (KeyValuePair<string, List<DLPLogRecord>> pair in listLogGroupByTop5)
                {
                    foreach (DLPLogRecord log in (List<DLPLogRecord>)pair.Value)
                    {
                        rowIndex++;
                        dataSourceSheet.CreateRow(rowIndex);
                        dataSourceSheet.GetRow(rowIndex).CreateCell(0);
                        dataSourceSheet.GetRow(rowIndex).GetCell(0).SetCellValue(log.ID);
                        dataSourceSheet.GetRow(rowIndex).CreateCell(1);
                        dataSourceSheet.GetRow(rowIndex).GetCell(1).SetCellValue(log.User);
                        dataSourceSheet.GetRow(rowIndex).CreateCell(2);
                        dataSourceSheet.GetRow(rowIndex).GetCell(2).SetCellValue(log.Channel);
                        dataSourceSheet.GetRow(rowIndex).CreateCell(3);
                        dataSourceSheet.GetRow(rowIndex).GetCell(3).SetCellValue(log.Template);
                        dataSourceSheet.GetRow(rowIndex).CreateCell(4);
                        dataSourceSheet.GetRow(rowIndex).GetCell(4).SetCellValue(log.Time);
                        dataSourceSheet.GetRow(rowIndex).CreateCell(5);
                        // NPOI row indexes are zero-based while formula references are one-based,
                        // hence rowIndex + 1; column 4 converts to E, where Time is written, so
                        // for rowIndex 1 the formula is MID($E2, 1, 10), the first ten characters
                        // of that time text.
                        dataSourceSheet.GetRow(rowIndex).GetCell(5).SetCellFormula(@"MID($" + ConvertNumToColString(4) + (rowIndex + 1) + ", 1, 10)");
                    }
                }

                if (rowIndex == 0)
                {
                    dataSourceSheet.RemoveRow(dataSourceSheet.GetRow(1));
                }
                dataSourceSheet.ForceFormulaRecalculation = true;

                // The output file is created only after both sheets are filled, so an exception
                // earlier leaves any existing file at FilePath untouched.
                fileStream = new FileStream(FilePath, FileMode.Create);
                ((HSSFWorkbook)xls).Write(fileStream);
                fileStream.Close();
            }
            catch (Exception e)
            {
                ret = false;
                Console.WriteLine(e.Message);
                // Rethrown after printing, so render returns only true and failures reach the
                // caller as exceptions.
                throw e;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }

                if (templateFile != null)
                {
                    templateFile.Close();
                }
            }

            return ret;
        }

        // http://stackoverflow.com/questions/181596/how-to-convert-a-column-number-eg-127-into-an-excel-column-eg-aa
        public static string ConvertNumToColString(int col)
        {
            // Takes a zero-based index and works in base 26 on index + 1, where a remainder of 0
            // stands for Z. For 4, dividend 5 gives E. For 26, dividend 27 gives remainder 1 (A)
            // and then dividend 1, which gives another A, so the result is AA. A negative index
            // returns an empty string.
            int dividend = col + 1;
            string columnName = "";
            int modulo;

            while (dividend > 0)
            {
                modulo = dividend % 26;
                if (modulo == 0)
                {
                    modulo = 26;
                }
                dividend = (dividend - modulo) / 26;
                // Adding 64 maps 1 to A through 26 to Z; letters are prepended, so the most
                // significant one ends up first.
                columnName = (char)(modulo + 64) + columnName;
            }

            return columnName;
        }

        #endregion
    }
}
