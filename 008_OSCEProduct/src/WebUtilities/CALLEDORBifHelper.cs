using System;
using System.Data;
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities
{
    /// <summary>
    /// Counts the use of the console's features (category and name, e.g. "Widget", "AntiVirusSummary") in tb_BIFInfo,
    /// with the last value and time given, for the log processor's BIFConnect job.
    /// </summary>
    public static class CALLEDORBifHelper
    {
        public static void UpdateBIFInfo(string strCategory, string strName, string strConnectionString, string strValue, DateTime? dtTime)
        {
            using (SqlConnection connection = new SqlConnection(strConnectionString))
            {
                SqlCommand command = new SqlCommand(
                    "UPDATE tb_BIFInfo SET UseCount = UseCount + 1, Value = @Value, LastUsed = @Time WHERE Category = @Category AND Name = @Name " +
                    "IF @@ROWCOUNT = 0 INSERT INTO tb_BIFInfo (Category, Name, Value, UseCount, LastUsed) VALUES (@Category, @Name, @Value, 1, @Time)", connection);
                command.Parameters.Add("@Category", SqlDbType.VarChar, 64).Value = strCategory;
                command.Parameters.Add("@Name", SqlDbType.VarChar, 128).Value = strName;
                command.Parameters.Add("@Value", SqlDbType.NVarChar, 256).Value = (object)strValue ?? DBNull.Value;
                command.Parameters.Add("@Time", SqlDbType.DateTime).Value = dtTime ?? DateTime.Now;
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
