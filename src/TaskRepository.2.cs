/*
 * Keeps task aggregates in memory as snapshots keyed by unique id and answers load requests and
 * create, update, remove and reset commands sent as agent messages. Every load builds a fresh
 * TaskAggregate from the stored snapshot, so changes reach the repository only when an update
 * handler writes a new snapshot back. Create and update forward the aggregate's recorded events
 * and a TaskStored event to the command's handler when one is given. Remove and reset also message
 * the serializer agent, and reset also has the event store drop each task's stream.
 */
using System.Linq;
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;
using FunctionalProgramming;
using TaskManager.Application;
using TaskManager.Application.Domain;
using TaskManager.Application.Domain.Events;
using TaskManager.Application.Domain.Task;
using TaskManager.Application.Domain.Task.Events;
using TaskAggregate = TaskManager.Application.Domain.Task.TaskAggregate;
using TaskManager.Application.Messages.Repositories;
using TaskManager.Application.Messages.Serializer;
using Task = System.Threading.Tasks.Task;

namespace TaskManager.DAL;

public class TaskRepository : RepositoryAgent<TaskAggregate, Guid>
{
    private readonly IEventStore _eventStore;
    private readonly IAgent _serializer;
    /// <summary>
    /// Snapshots keyed by UniqueId; lookups by component id scan all values with SingleOrDefault,
    /// which throws if two snapshots share a ComponentUId.
    /// </summary>
    private readonly Dictionary<Guid, TaskSnapshot> _tasks = new();

    public TaskRepository(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logger,
        IEventStore eventStore,
        [InjectAgent(InjectingAgentType.Persistence)]
        IAgent serializer) : base(errorHandler, logger)
    {
        _eventStore = eventStore;
        _serializer = serializer;
        RegisterHandler<ResetRepository>(Handle);
        RegisterHandler<RemoveTaskByComponentUId>(Handle);
        RegisterAskHandler<LoadTaskByUniqueId, TaskAggregate>(Handle);
        RegisterAskHandler<LoadTaskByComponentUId, TaskAggregate>(Handle);
        RegisterAskHandler<LoadTasksByProgramName, TaskAggregate[]>(Handle);
        RegisterHandler<UpdateTaskByComponentUId>(Handle);
        RegisterHandler<CreateTaskAggregate>(Handle);
        RegisterHandler<UpdateTasksBySpecification>(Handle);
    }

    private async Task Handle(CreateTaskAggregate c)
    {
        // A duplicate UniqueId throws before anything is stored, so OnCreated never runs for it.
        if (_tasks.ContainsKey(c.Aggregate.UniqueId)) throw new InvalidOperationException();
        _tasks.Add(c.Aggregate.UniqueId, c.Aggregate.CreateSnapshot());
        await c.OnCreated(c.Aggregate);
        if (c.Handler is null) return;
        await c.Handler.SendAllRecordedEvents(c.Aggregate);
        // TaskStored goes out after the recorded events and carries the snapshot taken before
        // OnCreated ran.
        await c.Handler.Send(new TaskStored(_tasks[c.Aggregate.UniqueId]));
    }

    private async Task Handle(UpdateTaskByComponentUId c)
    {
        var taskSnapshot = _tasks.Values.SingleOrDefault(informational => informational.ComponentUId == c.ComponentUId);
        // Update receives null when no snapshot matches the component id, and in that case nothing
        // is stored or sent.
        TaskAggregate? task = taskSnapshot is not null ? new TaskAggregate(taskSnapshot) : null;

        await c.Update(task);
        if (task is null) return;

        var newSnapshot = task.CreateSnapshot();
        // The aggregate is a copy, so writing its new snapshot back is what keeps the changes made
        // by the Update callback.
        _tasks[task.UniqueId] = newSnapshot;
        if (c.Handler is not null)
        {
            // Recording TaskStored on the aggregate lets it leave with the other recorded events
            // in one send.
            task.RecordEvent(new TaskStored(newSnapshot));
            await c.Handler.SendAllRecordedEvents(task);
        }
    }

    private async Task Handle(RemoveTaskByComponentUId c)
    {
        var taskToRemove = _tasks.Values.SingleOrDefault(task => task.ComponentUId == c.ComponentUId);
        if (taskToRemove is null) return;

        // The entry leaves memory before OnRemoved runs; the handler notice and the file removal
        // then run concurrently.
        _tasks.Remove(taskToRemove.UniqueId);
        await c.OnRemoved(taskToRemove);
        await Task.WhenAll(c.Handler.Send(new TaskRemoved(taskToRemove.UniqueId, taskToRemove.LinkedPrograms)),
            _serializer.Send(new RemoveFile(taskToRemove.FileName, taskToRemove.UniqueId)));
    }

    private static string StreamNameFrom(Guid id)
    {
        // Plain Guid string form, the same stream name the serializer uses when it appends
        // snapshots.
        return id.ToString();
    }

    private Task Handle(ResetRepository c)
    {
        // For each key the entry is removed and its event stream dropped; the serializer reset and
        // the RepositoryReseted notice to c.Handler are chained after that.
        return _tasks.Keys.ForEach(uid => Prelude.Some(Unit.Default)
                .Tap(_ => _tasks.Remove(uid))
                .Tap(_ => _eventStore.Send(new RemoveEventStream(StreamNameFrom(uid)))))
            .SelectMany(() => _serializer.Send(new ResetSerializer()))
            .SelectMany(() => c.Handler
                .Tap(handler => handler.Send(new RepositoryReseted()))
            );
    }

    private TaskAggregate? Handle(LoadTaskByUniqueId c)
    {
        // Scans the values rather than indexing by key; returns null when no snapshot has that id.
        var snapshot = _tasks.Values.SingleOrDefault(item => item.UniqueId == c.UniqueId);

        return snapshot is null ? null : new TaskAggregate(snapshot);
    }

    private TaskAggregate? Handle(LoadTaskByComponentUId c)
    {
        // Matches the snapshot's ComponentUId against the message's ComponentGuid; null when
        // absent.
        var snapshot = _tasks.Values.SingleOrDefault(item => item.ComponentUId == c.ComponentGuid);
        return snapshot is null ? null : new TaskAggregate(snapshot);
    }

    private TaskAggregate[] Handle(LoadTasksByProgramName c)
    {
        var tasks = _tasks.Values.Where(snapshot =>
                snapshot.LinkedPrograms.Any(program => program.ProgramName == c.ProgramName))
            .Select(snapshot => new TaskAggregate(snapshot))
            .ToArray();

        // An empty array, never null, when no snapshot links a program with that name.
        return tasks.Length > 0 ? tasks : Array.Empty<TaskAggregate>();
    }

    private async Task Handle(UpdateTasksBySpecification c)
    {
        // Builds fresh aggregates for every snapshot and keeps those the specification accepts;
        // AddFirst prepends, so the list is in reverse dictionary order.
        var tasks = _tasks.Values.Aggregate(FList<TaskAggregate>.Empty,
            (acc, currentSnapshot) => new TaskAggregate(currentSnapshot)
                .AsOption()
                .Where(task => c.Specification.IsSatisfied(task))
                .Match(task => acc = acc.AddFirst(task),
                    () => acc));

        // The callback gets all matched tasks at once; afterwards every one of them is
        // re-snapshotted and stamped with TaskStored, changed or not.
        await c.Update(tasks);

        foreach (var task in tasks)
        {
            var snapshot = task.CreateSnapshot();
            _tasks[task.UniqueId] = snapshot;
            task.RecordEvent(new TaskStored(snapshot));
        }

        // Snapshots are stored even without a handler; with one, each task's events are sent
        // concurrently.
        if (c.Handler is not null) await Task.WhenAll(tasks.Select(task => c.Handler.SendAllRecordedEvents(task)));
    }
}
