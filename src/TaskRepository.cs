/*
 * Keeps tasks in memory as snapshots keyed by unique id and answers agent messages registered in
 * the constructor. Each load builds a fresh TaskAggregate from the stored snapshot, so changes
 * made to a loaded aggregate are kept only when an update handler writes a new snapshot back.
 * Create, update and remove steps can report to an optional handler with recorded events,
 * TaskStored or TaskRemoved. Removal and reset also tell the serializer agent to drop files, and
 * reset asks the event store to delete each task's stream.
 */
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;
using TaskManager.Application.Domain;
using TaskManager.Application.Domain.Task;
using TaskManager.Application.Domain.Task.Events;
using TaskManager.Application.Messages.Repositories;
using TaskManager.Application.Messages.Serializer;
using FunctionalProgramming;
using AgentModel.Specifications;
using TaskManager.Application;
using TaskManager.Application.Domain.Events;
using static FunctionalProgramming.Prelude;
using FunctionalProgramming.Extensions;

namespace TaskManager.DAL;

public class TaskRepository : RepositoryAgent<TaskAggregate, Guid>
{
    /// <summary>
    /// Holds snapshots, not live aggregates. Lookups by component id use SingleOrDefault, which
    /// throws if two snapshots share one component id.
    /// </summary>
    private readonly Dictionary<Guid, TaskSnapshot> _tasks = new Dictionary<Guid, TaskSnapshot>();
    private readonly IEventStore _eventStore;
    /// <summary>
    /// Receives RemoveFile on removal and ResetSerializer on reset.
    /// </summary>
    private readonly IAgent _serializer;
    private readonly IAgent<Exception> _errorHandler;

    public TaskRepository(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logger,
        IEventStore eventStore,
        [InjectAgent(InjectingAgentType.TaskRepositoryAgentScheme)]
        IAgent serializer) : base(errorHandler, logger)
    {
        _eventStore = eventStore;
        _serializer = serializer;
        _errorHandler = errorHandler;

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
        // A duplicate unique id throws before anything is stored, so the first task is never
        // overwritten.
        if (_tasks.ContainsKey(c.Aggregate.UniqueId))
            throw new InvalidOperationException();

        // The snapshot is stored before OnCreated runs, so the callback can already load the task.
        _tasks.Add(c.Aggregate.UniqueId, c.Aggregate.CreateSnapshot());
        await c.OnCreated.Invoke(c.Aggregate);

        if (c.Handler is not null)
        {
            await c.Handler.SendAllRecordedEvents(c.Aggregate);
            // Reads the snapshot back from the dictionary, so TaskStored carries exactly what was
            // stored.
            await c.Handler.Send(new TaskStored(_tasks[c.Aggregate.UniqueId]));
        }
    }

    private Task Handle(UpdateTaskByComponentUId c)
    {
        // The lookup runs inside the continuation, and c.Update receives null when no task has the
        // component id. A snapshot is written only when Update does not throw. TaskStored is
        // recorded only when a handler is present. Failures go to OnFailure when it is set,
        // otherwise to the error handler.
        return Task.CompletedTask
            .Then(() => _tasks.Values.SingleOrDefault(task => task.ComponentUId == c.ComponentUId))
            .Then(snapshot => snapshot is null ? null : new TaskAggregate(snapshot))
            .Then(taskAggregate => Prelude.TryCatch(() => c.Update(taskAggregate))
                .Tap(_ => taskAggregate.AsOption()
                    .Map(task => (aggregate: task, snapshot: task.CreateSnapshot()))
                    .Tap(tuple => { _tasks[tuple.aggregate.UniqueId] = tuple.snapshot; })
                    .Tap(tuple => c.Handler.AsOption()
                        .Tap(_ => tuple.aggregate.RecordEvent(new TaskStored(tuple.snapshot)))
                        .Tap(handler => handler.SendAllRecordedEvents(tuple.aggregate))))
                .Tap(_ => c.OnSuccess.AsOption().Tap(func => func.Invoke()))
                .OnFailure(ex => c.OnFailure.AsOption().IfNone(() => _errorHandler.Send(ex)).Tap(func => func.Invoke(ex))));
    }

    private async Task Handle(RemoveTaskByComponentUId c)
    {
        var taskToRemove = _tasks.Values.SingleOrDefault(task => task.ComponentUId == c.ComponentUId);

        // An unknown component id is ignored, and no callback or message is sent.
        if (taskToRemove is null) return;

        _tasks.Remove(taskToRemove.UniqueId);
        await c.OnRemoved(taskToRemove);
        // The handler notice and the file removal are sent together, and the method finishes when
        // both tasks complete.
        await Task.WhenAll(
            c.Handler.Send(new TaskRemoved(taskToRemove.UniqueId, taskToRemove.LinkedPrograms)),
            _serializer.Send(new RemoveFile(taskToRemove.FileName, taskToRemove.UniqueId)));
    }

    /// <summary>
    /// Removes every task and its event stream, resets the serializer, and then reports
    /// RepositoryReseted to the handler when one is set.
    /// </summary>
    private Task Handle(ResetRepository c)
    {
        return _tasks.Keys.ForEach(uid =>
    {
        return Prelude.Some()
            .Tap(_ => _tasks.Remove(uid))
            .Tap(_ => _eventStore.Send(new RemoveEventStream(StreamNameFrom(uid))));
    })
    .Then(() => _serializer.Send(new ResetSerializer()))
    .Then(() => c.Handler.Tap(handler => handler.Send(new RepositoryReseted())));
    }

    private TaskAggregate? Handle(LoadTaskByUniqueId c)
    {
        // Scans the values rather than using the key and returns null when no snapshot matches.
        var snapshot = _tasks.Values.SingleOrDefault(item => item.UniqueId == c.UniqueId);
        if (snapshot is null) return null;
        return new TaskAggregate(snapshot);
    }

    private TaskAggregate? Handle(LoadTaskByComponentUId c)
    {
        var result = _tasks.Values.SingleOrDefault(item => item.ComponentUId == c.ComponentGuid);
        return result is null ? null : new TaskAggregate(result);
    }

    private TaskAggregate[] Handle(LoadTasksByProgramName c)
    {
        // Keeps a task if any of its linked programs has the requested name. For example, a task
        // linked to programs A and B matches a request for B.
        var result = _tasks.Values
            .Where(snapshot => snapshot.LinkedPrograms.Any(program => program.ProgramName == c.ProgramName))
            .Select(snapshot => new TaskAggregate(snapshot))
            .ToArray();
        return result.Length > 0 ? result : Array.Empty<TaskAggregate>();
    }

    private Task Handle(UpdateTasksBySpecification c)
    {
        // AddFirst prepends, so the list holds the matching tasks in reverse order of dictionary
        // enumeration.
        return Task.CompletedTask
            .Then(() => _tasks.Values.Aggregate(
                FList<TaskAggregate>.Empty,
                (acc, currentSnapshot) =>
                    new TaskAggregate(currentSnapshot).AsOption()
                        .Where(task => c.Specification.IsSatisfied(task))
                        .Match(
                            task => acc = acc.AddFirst(task),
                            () => acc)))
            .Then(tasks => Prelude.TryCatch(() => c.Update(tasks))
            .Tap(_ => tasks.ForEach(t =>
            {
                // Runs only after Update succeeds, so a throwing Update leaves every stored
                // snapshot unchanged. Unlike the single-task update, TaskStored is recorded here
                // whether or not a handler is set.
                var snapshot = t.CreateSnapshot();
                _tasks[t.UniqueId] = snapshot;
                t.RecordEvent(new TaskStored(snapshot));
            }))
            .Tap(_ => c.Handler.AsOption().Tap(handler => Task.WhenAll(tasks.Select(handler.SendAllRecordedEvents))))
            .Match(_ => c.OnSuccess(), ex => _errorHandler.Send(ex).Then(() => c.OnFailure(ex))));
    }

    /// <summary>
    /// Uses the Guid's default string, so the stream name is the id itself.
    /// </summary>
    private static string StreamNameFrom(Guid id) => id.ToString();
}
