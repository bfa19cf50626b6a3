/*
 * Stores the client list gathered by an OSCEServerWrapper into tb_ADComputerOfOSCE for one
 * setting. UpdateDatabase loads the schema, clears the table and flushes once, then turns each
 * record in ClientRecords into a row and flushes again. Records are read by the
 * OSCEComputerDBField names that ParseClient fills, so GetClients must have run first for there to
 * be rows to write; an empty list writes no rows.
 */
using System.Collections.Generic;
using System.Data;
using log4net;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    public class OSCEServerDataWrapper
    {
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(OSCEServerDataWrapper));

        public static void UpdateDatabase(IAutoConn conn, int settingID, OSCEServerWrapper osceData)
        {
            ADSettingDatabaseWrapper objWrapper = new ADSettingDatabaseWrapper(conn, "tb_ADComputerOfOSCE", ADSettingType.AD_OSCESERVER);
            objWrapper.RetrieveSchemaFromDatabase();
            objWrapper.ClearTable();
            objWrapper.UpdateToDatabase(settingID);

            m_logger.Debug("__OSCE__: Start to update OSCE computer list to database.");
            
            foreach (Dictionary<string, object> record in osceData.ClientRecords)            
            {
                // Records with a null or empty GUID get no row; for example a client whose GUID
                // field came back as an empty string is dropped.
                if(record[OSCEComputerDBField.FIELD_GUID] == null ||
                    record[OSCEComputerDBField.FIELD_GUID].ToString().Length == 0)
                    continue;

                DataRow row = objWrapper.NewRow();
                row[OSCEComputerDBField.FIELD_GUID] = record[OSCEComputerDBField.FIELD_GUID];                                
                row[OSCEComputerDBField.FIELD_ENGINE] = record[OSCEComputerDBField.FIELD_ENGINE];
                row[OSCEComputerDBField.FIELD_PATTERN] = record[OSCEComputerDBField.FIELD_PATTERN];                
                row[OSCEComputerDBField.FIELD_PATTERNLUT] = record[OSCEComputerDBField.FIELD_PATTERNLUT];
                row[OSCEComputerDBField.FIELD_PROGRAMVERSION] = record[OSCEComputerDBField.FIELD_PROGRAMVERSION];
                row[OSCEComputerDBField.FIELD_VDI] = record[OSCEComputerDBField.FIELD_VDI];
                // SETTINGID comes from the parameter, not the record, tying every row to the
                // setting being refreshed.
                row[OSCEComputerDBField.FIELD_SETTINGID] = settingID;
                
                m_logger.InfoFormat("__OSCE__: GUID({0}), Engine({1}), Pattern({2}), PatternLUT({3}), ProgramVersion({4}), VDI({5})", 
                    row[OSCEComputerDBField.FIELD_GUID],
                    row[OSCEComputerDBField.FIELD_ENGINE],
                    row[OSCEComputerDBField.FIELD_PATTERN],
                    row[OSCEComputerDBField.FIELD_PATTERNLUT],
                    row[OSCEComputerDBField.FIELD_PROGRAMVERSION],
                    row[OSCEComputerDBField.FIELD_VDI]);
            }
            objWrapper.UpdateToDatabase(settingID);

            m_logger.Debug("__OSCE__: End to update OSCE computer list to database.");        
        }
    }
}
