/*
 * Stand-in for the AgentModel library's event store messages.
 */
namespace AgentModel.Messages.EventStore;

public sealed record CreateEventStream(string Name);

public sealed record RemoveEventStream(string Name);

public sealed record AppendSnapshotToStream(string Name, object Snapshot);
