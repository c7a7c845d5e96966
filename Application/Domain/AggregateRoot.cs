/*
 * What the aggregates share: the events they record, and the handler that sends those events on to
 * the place the caller chose.
 */
using AgentModel.Contract;

namespace TaskManager.Application.Domain;

public abstract record DomainEvent;

public abstract class AggregateRoot
{
    private readonly List<DomainEvent> _recordedEvents = new();

    internal IReadOnlyList<DomainEvent> RecordedEvents => _recordedEvents;

    public void RecordEvent(DomainEvent domainEvent) => _recordedEvents.Add(domainEvent);
}

public sealed class DomainEventHandler
{
    private readonly IAgent<DomainEvent> _target;

    public DomainEventHandler(IAgent<DomainEvent> target)
    {
        _target = target;
    }

    public System.Threading.Tasks.Task Send(DomainEvent domainEvent) => _target.Send(domainEvent);

    /// <summary>
    /// Sends the aggregate's recorded events in the order they were recorded.
    /// </summary>
    public async System.Threading.Tasks.Task SendAllRecordedEvents(AggregateRoot aggregate)
    {
        foreach (var domainEvent in aggregate.RecordedEvents)
        {
            await Send(domainEvent);
        }
    }
}
