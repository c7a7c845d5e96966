/*
 * Keeps task manager snapshots in a dictionary keyed by unique id and pairs each entry with an
 * event stream in the injected event store. The stream is opened on create and removed on reset.
 * Updates find a snapshot by component id or by one of its task ids, rebuild the aggregate and let
 * the message's callback change it. They then store a new snapshot and forward its recorded events
 * and TaskManagerStored to the optional handler. Loads rebuild an aggregate or return a component
 * id without changing state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;
using FunctionalProgramming;
using TaskManager.Application.Domain;
using TaskManager.Application.Domain.Events;
using TaskManager.Application.Messages.Repositories;
using static FunctionalProgramming.Prelude;

namespace TaskManager.DAL;

using TaskManager = TaskManager.Application.Domain.TaskManager;

internal sealed class TaskManagerRepository : RepositoryAgent<TaskManager, Guid>
{
    private readonly IEventStore _eventStore;
    /// <summary>
    /// The key is the aggregate's UniqueId, and its string form also names the matching event
    /// stream.
    /// </summary>
    private readonly Dictionary<Guid, TaskManagerSnapshot> _taskManagers = new();

    public TaskManagerRepository(IAgent<Exception> errorHandler, IAgent<LogMessage> logger, IEventStore eventStore) :
        base(errorHandler, logger)
    {
        _eventStore = eventStore;
        RegisterHandler<ResetRepository>(Handle);
        RegisterHandler<UpdateTaskManagerByComponentUId>(Handle);
        RegisterHandler<UpdateTaskManagerByTaskUId>(Handle);
        RegisterAskHandler<LoadTaskManagerByComponentUId, TaskManager?>(Handle);
        RegisterAskHandler<LoadTaskManagerByTaskUId, TaskManager?>(Handle);
        RegisterAskHandler<LoadTaskManagerComponentUIdByTaskUId, Option<Guid>>(Handle);
        RegisterHandler<CreateTaskManager>(Handle);
    }

    private Task Handle(UpdateTaskManagerByTaskUId c)
    {
        // Matches the snapshot whose task ids include the given one. If none does, dataModel is
        // null, and SingleOrDefault throws when two task managers hold the id.
        var dataModel = _taskManagers.Values.SingleOrDefault(item => item.TaskUIds.Any(id => id.Equals(c.TaskUId)));
        return Update(dataModel, c.Update, c.Handler);
    }

    private Task Handle(UpdateTaskManagerByComponentUId c)
    {
        // An exception from the lookup, such as two snapshots sharing the component id, is passed
        // to OnExecuted. Otherwise OnExecuted receives Unit.
        return TryCatch(() =>
            {
                var dataModel = _taskManagers.Values.SingleOrDefault(item => item.ComponentUId == c.ComponentUId);
                return Update(dataModel, c.Update, c.Handler);
            })
            .Match(_ => c.OnExecuted(Unit.Default), ex => c.OnExecuted(ex));
    }

    private async Task Handle(CreateTaskManager c)
    {
        // A duplicate id throws before the dictionary or the event store is touched, so entries
        // and streams stay paired.
        if(_taskManagers.ContainsKey(c.Aggregate.UniqueId))
        {
            throw new InvalidOperationException();
        }
        
        _taskManagers.Add(c.Aggregate.UniqueId, c.Aggregate.CreateSnapshot());
        // The stream name is the id's string form, the same name RemoveEventStream uses during
        // reset.
        await _eventStore.Send(new CreateEventStream(c.Aggregate.UniqueId.ToString()));

        if (c.Handler is not null)
        {
            // Recorded events are forwarded before TaskManagerStored, so the handler sees the
            // changes before the stored notice.
            await c.Handler.SendAllRecordedEvents(c.Aggregate);
            await c.Handler.Send(new TaskManagerStored(c.Aggregate.ComponentUId));
        }
    }

    private Option<Guid> Handle(LoadTaskManagerComponentUIdByTaskUId c)
    {
        var dataModel = _taskManagers.Values.SingleOrDefault(item => item.TaskUIds.Any(id => id.Equals(c.TaskUId)));

        if (dataModel is null)
        {
            return None;
        }

        return Some(dataModel.ComponentUId);
    }

    private async Task Handle(ResetRepository c)
    {
        foreach (Guid uid in _taskManagers.Keys)
        {
            _taskManagers.Remove(uid);
            // Each removed snapshot is followed by removing the stream that create opened under
            // the same id string.
            await _eventStore.Send(new RemoveEventStream(uid.ToString()));
        }

        // RepositoryReseted is sent only when a handler is present.
        await c.Handler.Tap(handler => handler.Send(new RepositoryReseted()));
    }

    private TaskManager? Handle(LoadTaskManagerByTaskUId c)
    {
        var dataModel = _taskManagers.Values.SingleOrDefault(item => item.TaskUIds.Any(id => id.Equals(c.TaskUId)));

        if (dataModel is null)
        {
            return null;
        }

        return new TaskManager(dataModel);
    }

    private TaskManager? Handle(LoadTaskManagerByComponentUId c)
    {
        var dataModel = _taskManagers.Values.SingleOrDefault(item => item.ComponentUId == c.ComponentGuid);

        if (dataModel is null)
        {
            return null;
        }

        return new TaskManager(dataModel);
    }

    private async Task Update(TaskManagerSnapshot? snapshot, Action<Option<TaskManager>> update,
        DomainEventHandler? handler)
    {
        // When no snapshot matched, the callback still runs with no task manager, so it can react
        // to the absence. Nothing is stored afterwards.
        var aggregate = snapshot is not null ? new TaskManager(snapshot) : null;
        update(aggregate);

        if (aggregate == null)
        {
            return;
        }

        // The callback changes the aggregate it was given, so its fresh snapshot replaces the old
        // entry under the same id.
        _taskManagers[aggregate.UniqueId] = aggregate.CreateSnapshot();

        if (handler is not null)
        {
            // Events go out only after the new snapshot is stored, so a load made in response sees
            // the updated state.
            await handler.SendAllRecordedEvents(aggregate);
            await handler.Send(new TaskManagerStored(aggregate.ComponentUId));
        }
    }
}
