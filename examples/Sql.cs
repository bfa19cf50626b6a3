/*
 * Runs one parameterized SQL statement on a new connection and returns the first row of its first
 * result set as text. Exec is Scalar with that text thrown away.
 */
using System.Data.SqlClient;

namespace CALLEDOR.Examples
{
    /// <summary>The seed rows of the examples: one statement with the values @p0, @p1, ...</summary>
    static class Sql
    {
        public static void Exec(string connection, string sql, params object[] values)
        {
            Scalar(connection, sql, values);
        }

        /// <summary>The first row's values, joined by spaces.</summary>
        public static string Scalar(string connection, string sql, params object[] values)
        {
            using (SqlConnection c = new SqlConnection(connection))
            using (SqlCommand command = new SqlCommand(sql, c))
            {
                // values[0] binds to @p0, values[1] to @p1, and so on. AddWithValue takes each
                // parameter's SQL type from the .NET type of its value.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                c.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // A statement that returns no row gives "", which is also what a row of empty
                    // strings gives.
                    if (!reader.Read()) return "";
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    return string.Join(" ", row);
                }
            }
        }
    }
}
