using System;
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    /// <summary>
    /// An open database connection that goes back where it came from when disposed.
    /// </summary>
    public interface IAutoConn : IDisposable
    {
        SqlConnection SqlConn { get; }
    }
}
