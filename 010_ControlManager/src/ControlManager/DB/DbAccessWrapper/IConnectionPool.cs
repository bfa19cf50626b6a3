namespace AlmeZo.CALLEDOR.Utilities.DB
{
    /// <summary>
    /// Hands out open connections to the CALLEDOR database.
    /// </summary>
    public interface IConnectionPool
    {
        IAutoConn GetConnection();
    }
}
