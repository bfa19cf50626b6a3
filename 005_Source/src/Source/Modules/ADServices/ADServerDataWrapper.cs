/*
 * Writes a collected Active Directory OU and computer hierarchy into tb_ADOuComputerRelation for
 * one setting. UpdateDatabase loads the table schema through ADSettingDatabaseWrapper, clears it
 * and flushes with the setting ID before any row is built, then creates one row per host entry and
 * flushes again. Each entry's value must be a string-to-string dictionary holding all four
 * ADOuComputerDBField keys.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;
using System.Data.Sql;
using System.Security.Cryptography.X509Certificates;

using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;
using AlmeZo.CALLEDOR.Utilities.DB;
using log4net;

using System.Data.SqlClient;
using System.Data;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
	public class ADServerDataWrapper
	{
		private static readonly ILog m_log = LogManager.GetLogger(typeof(ADServerDataWrapper));
		
		#region Member Function
        public static void UpdateDatabase(IAutoConn conn, int settingID, Dictionary<string, object> hostData)
        {
            ADSettingDatabaseWrapper objWrapper = new ADSettingDatabaseWrapper(conn, "tb_ADOuComputerRelation", ADSettingType.AD_ADSERVER);
            objWrapper.RetrieveSchemaFromDatabase();
            objWrapper.ClearTable();
            objWrapper.UpdateToDatabase(settingID);

            m_log.Debug("__AD__: Start to update AD computer list to database.");

            foreach (KeyValuePair<string, object> pair in hostData)
            {
                // The cast throws InvalidCastException for any other value type, and a key missing
                // from record throws KeyNotFoundException on the lines below.
                Dictionary<string, string> record = (Dictionary<string, string>)pair.Value;
                    
                DataRow row = objWrapper.NewRow();
                row[ADOuComputerDBField.FIELD_GUID] = record[ADOuComputerDBField.FIELD_GUID];
                row[ADOuComputerDBField.FIELD_PARENTGUID] = record[ADOuComputerDBField.FIELD_PARENTGUID];
                row[ADOuComputerDBField.FIELD_NAME] = record[ADOuComputerDBField.FIELD_NAME];
                row[ADOuComputerDBField.FIELD_TYPE] = record[ADOuComputerDBField.FIELD_TYPE];

                m_log.DebugFormat("__AD__: GUID({0}), parentGUID({1}, Name({2}), Type({3})",
                    row[ADOuComputerDBField.FIELD_GUID],
                    row[ADOuComputerDBField.FIELD_PARENTGUID],
                    row[ADOuComputerDBField.FIELD_NAME],
                    row[ADOuComputerDBField.FIELD_TYPE]);
            }

            // Second flush, after all rows are filled; the first one above ran before any new row
            // existed.
            objWrapper.UpdateToDatabase(settingID);

            m_log.Debug("__AD__: End to update AD computer list to database.");
        }
		
		#endregion
	}	
}
