/*
 * Minimal job contract: Run reports whether the job succeeded.
 */
namespace AlmeZo.CALLEDOR.JobEngine
{
    #region ITMCMJob Interface

    public interface ITMCMJob
    {
        bool Run();
    }
    #endregion
}
