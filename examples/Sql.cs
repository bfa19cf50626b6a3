using System.Data.SqlClient;

namespace CALLEDOR.Examples
{
    /// <summary>The seed rows of the examples: one statement with the values @p0, @p1, ...</summary>
    static class Sql
    {
        public static void Exec(string connection, string sql, params object[] values)
        {
            using (SqlConnection c = new SqlConnection(connection))
            using (SqlCommand command = new SqlCommand(sql, c))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                c.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
