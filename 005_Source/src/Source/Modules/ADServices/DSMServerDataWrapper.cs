/*
 * Writes one DSM setting's hosts into tb_ADComputerOfDSM through ADSettingDatabaseWrapper: the
 * schema is loaded first so host fields can be matched to columns, ClearTable runs, a new row is
 * filled per host, and UpdateToDatabase saves for the setting. Each host value must be a
 * Dictionary<string, string>, or the cast throws.
 */
using System.Collections.Generic;
using System.Data;
using log4net;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    /// <summary>The hosts that DSMServerWrapper retrieved, for one DSM setting, in tb_ADComputerOfDSM (a column per DSMComputerDBField).</summary>
    public class DSMServerDataWrapper
    {
        private static readonly ILog m_logger = LogManager.GetLogger(typeof(DSMServerDataWrapper));

        public static void UpdateDatabase(IAutoConn conn, int settingID, Dictionary<string, object> hostData)
        {
            ADSettingDatabaseWrapper objWrapper = new ADSettingDatabaseWrapper(conn, "tb_ADComputerOfDSM", ADSettingType.AD_DSMSERVER);
            objWrapper.RetrieveSchemaFromDatabase();
            objWrapper.ClearTable();
            foreach (KeyValuePair<string, object> host in hostData)
            {
                DataRow row = objWrapper.NewRow();
                foreach (KeyValuePair<string, string> field in (Dictionary<string, string>)host.Value)
                    if (row.Table.Columns.Contains(field.Key)) row[field.Key] = field.Value;
                // Written after the host fields, so it overrides any setting id a host supplied.
                row[DSMComputerDBField.FIELD_SETTINGID] = settingID;
                m_logger.InfoFormat("__DSM__: Host({0}), Group({1}), Profile({2})", host.Key, row[DSMComputerDBField.FIELD_GROUPNAME], row[DSMComputerDBField.FIELD_SECURITYPROFILE]);
            }
            objWrapper.UpdateToDatabase(settingID);
        }
    }
}
