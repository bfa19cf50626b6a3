/*
 * Contract for a source that notifies observers, passing the sender.
 */
namespace AlmeZo.CALLEDOR.JobEngine
{
    #region ISubject Interface

    public interface ISubject
    {
        void NotifyObserver(object sender);
    }
    #endregion
}
