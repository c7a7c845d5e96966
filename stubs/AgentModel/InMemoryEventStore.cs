/*
 * Stand-in for the AgentModel library's event store, kept in memory: each named stream is a list of
 * the snapshots appended to it.
 */
using AgentModel.Contract;
using AgentModel.Messages.EventStore;

namespace AgentModel.Implementations;

public sealed class InMemoryEventStore : BaseReplyAgent, IEventStore
{
    private readonly Dictionary<string, List<object>> _streams = new();

    public InMemoryEventStore(IAgent<Exception> errorHandler, IAgent<LogMessage>? logAgent = null) : base(
        errorHandler,
        logAgent)
    {
        RegisterHandler<CreateEventStream>(c => _streams.TryAdd(c.Name, new List<object>()));
        RegisterHandler<RemoveEventStream>(c => _streams.Remove(c.Name));
        // A snapshot appended to a stream that nothing created starts that stream.
        RegisterHandler<AppendSnapshotToStream>(c =>
        {
            if (!_streams.TryGetValue(c.Name, out var stream))
            {
                _streams[c.Name] = stream = new List<object>();
            }

            stream.Add(c.Snapshot);
        });
    }

    public IReadOnlyDictionary<string, List<object>> Streams => _streams;
}
