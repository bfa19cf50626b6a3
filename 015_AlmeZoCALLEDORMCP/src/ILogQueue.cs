/*
 * Batching contract. A queue collects messages together with their async results until
 * ReachFlushCondition is true. Flush then hands the messages and the handlers separately to a
 * destination.
 */
namespace AlmeZo.CALLEDOR.MCP
{
    /// <summary>Please use <see cref="CacheService"/> instead.</summary>
    public interface ILogQueue
    {
        void Add(Message log, ISendMessageAsyncResult ar);
        bool ReachFlushCondition();
        void Flush(ILogQueueFlushDestination dest);

        int Capacity { get; set; }
        int Count { get; }
    }

    /// <summary>Please use <see cref="CacheService"/> instead.</summary>
    public interface ILogQueueFlushDestination
    {
        void AddOneMessage(Message log);
        void AddOneHandler(ISendMessageAsyncResult ar);
    }
}
