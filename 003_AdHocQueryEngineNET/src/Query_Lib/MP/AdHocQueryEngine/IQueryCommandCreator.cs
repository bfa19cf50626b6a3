/*
 * Turns a query document wrapper and a connection string into a QueryCommand.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public interface IQueryCommandCreator
    {
        QueryCommand GetQueryCommand(QueryDocWrapper docWrapper, string connStr);
    }
}
