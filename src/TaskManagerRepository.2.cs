/*
 * Holds task managers in memory as snapshots keyed by Guid, and keeps one event-store stream per
 * task manager, named by that Guid as text. Creation stores the snapshot and opens the stream, and
 * reset removes both. Loads and updates find a snapshot by component id or by one of its task ids,
 * then rebuild a TaskManager from it. For an update, the caller's callback changes that aggregate
 * and a new snapshot replaces the old one. When a message carries a handler, the recorded events
 * and then TaskManagerStored are sent to it after storing.
 */
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;
using FunctionalProgramming;
using TaskManager.Application.Domain;
using TaskManager.Application.Domain.Events;
using TaskManager.Application.Messages.Repositories;

namespace TaskManager.DAL;

internal sealed class TaskManagerRepository : RepositoryAgent<Application.Domain.TaskManager, Guid>
{
    private readonly IEventStore _eventStore;
    /// <summary>
    /// Each snapshot lists its task ids, so every lookup by task id scans all snapshots.
    /// </summary>
    private readonly Dictionary<Guid, TaskManagerSnapshot> _taskManagers = new();

    public TaskManagerRepository(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logger,
        IEventStore eventStore) : base(errorHandler, logger)
    {
        this._eventStore = eventStore;

        RegisterHandler<ResetRepository>(Handle);
        RegisterHandler<UpdateTaskManagerByComponentUId>(Handle);
        RegisterHandler<UpdateTaskManagerByTaskUId>(Handle);
        RegisterAskHandler<LoadTaskManagerByComponentUId, Application.Domain.TaskManager?>(Handle);
        RegisterAskHandler<LoadTaskManagerByTaskUId, Application.Domain.TaskManager?>(Handle);
        RegisterAskHandler<LoadTaskManagerComponentUIdByTaskUId, Option<Guid>>(Handle);
        RegisterHandler<ResetRepository>(Handle);
        RegisterHandler<CreateTaskManager>(Handle);
    }

    private Task Handle(UpdateTaskManagerByTaskUId c)
    {
        // SingleOrDefault throws if two task managers list the same task id. When none matches,
        // null goes on to Update.
        TaskManagerSnapshot? snapshot = this._taskManagers.Values
            .SingleOrDefault(item => item.TaskUIds.Any(id => id.Equals(c.TaskUId)));

        return Update(snapshot, c.Update, c.Handler);
    }

    private Task Handle(UpdateTaskManagerByComponentUId c)
    {
        TaskManagerSnapshot? snapshot = this._taskManagers.Values
            .SingleOrDefault(item => item.ComponentUId == c.ComponentUId);

        return Update(snapshot, c.Update, c.Handler);
    }

    private async Task Handle(CreateTaskManager c)
    {
        // A duplicate id throws before the event store is contacted.
        if (this._taskManagers.ContainsKey(c.Aggregate.UniqueId))
        {
            throw new InvalidOperationException();
        }

        this._taskManagers.Add(c.Aggregate.UniqueId, c.Aggregate.CreateSnapshot());
        // The stream name is the Guid's string form, the same text reset uses to remove the
        // stream.
        await this._eventStore.Send(new CreateEventStream(c.Aggregate.UniqueId.ToString()));

        if (c.Handler is not null)
        {
            await c.Handler.SendAllRecordedEvents(c.Aggregate);
            await c.Handler.Send(new TaskManagerStored(c.Aggregate.ComponentUId));
        }
    }

    private Option<Guid> Handle(LoadTaskManagerComponentUIdByTaskUId c)
    {
        TaskManagerSnapshot? snapshot = this._taskManagers.Values
            .SingleOrDefault(item => item.TaskUIds.Any(id => id.Equals(c.TaskUId)));

        // Returns an Option rather than null. For example, it gives None when no task manager
        // lists the task id.
        return snapshot is null
            ? Prelude.None
            : Prelude.Some(snapshot.ComponentUId);
    }

    private async Task Handle(ResetRepository c)
    {
        // Each entry is dropped from the dictionary and its stream removal is awaited before the
        // next one starts.
        foreach (Guid id in this._taskManagers.Keys)
        {
            this._taskManagers.Remove(id);
            await this._eventStore.Send(new RemoveEventStream(id.ToString()));
        }

        // Here c.Handler is an option, so RepositoryReseted is sent only when it holds a handler.
        await c.Handler
            .Tap(async handler => await handler.Send
            (
                new RepositoryReseted()
            ));
    }

    private Application.Domain.TaskManager? Handle(LoadTaskManagerByTaskUId c)
    {
        TaskManagerSnapshot? snapshot = this._taskManagers.Values
            .SingleOrDefault(item => item.TaskUIds.Any(id => id.Equals(c.TaskUId)));

        return snapshot is null
            ? null
            : new Application.Domain.TaskManager(snapshot);
    }

    private Application.Domain.TaskManager? Handle(LoadTaskManagerByComponentUId c)
    {
        TaskManagerSnapshot? snapshot = this._taskManagers.Values
            .SingleOrDefault(item => item.ComponentUId == c.ComponentGuid);

        return snapshot is null
            ? null
            : new Application.Domain.TaskManager(snapshot);
    }

    private async Task Update(
        TaskManagerSnapshot? snapshot,
        Action<Option<Application.Domain.TaskManager>> update,
        DomainEventHandler? handler)
    {
        // Every update works on a new aggregate built from the stored snapshot.
        Application.Domain.TaskManager? aggregate =
            snapshot is not null
                ? new Application.Domain.TaskManager(snapshot)
                : null;

        // The callback runs even when no snapshot matched, receiving the empty case. In that case
        // the method then returns without storing or sending anything.
        update(aggregate);

        if (aggregate is null)
        {
            return;
        }

        // Writing under UniqueId replaces the matched snapshot with one taken after the callback's
        // changes.
        this._taskManagers[aggregate.UniqueId] = aggregate.CreateSnapshot();

        if (handler is not null)
        {
            // Recorded events are sent before TaskManagerStored, matching the order used on
            // creation.
            await handler.SendAllRecordedEvents(aggregate);
            await handler.Send(new TaskManagerStored(aggregate.ComponentUId));
        }
    }
}
