/*
 * Exercises the task repository through `_layer.Tasks` together with `_layer.Serializer`. Removing
 * or resetting tasks also clears the serializer's files and saved state. The constructor makes two
 * snapshots with `_layer.NewTask`: `_task`, named Pump and linked to Fill and Drain, and `_other`,
 * named Valve and linked only to Drain, so lookups by program name can tell them apart. Store
 * creates tasks and then clears the events. Update tests check which of onSuccess, onFailure or
 * the error handler receives the outcome, and that failed or empty updates publish nothing.
 */
using AgentModel.Specifications;
using FunctionalProgramming;
using TaskManager.Application.Domain.Events;
using TaskManager.Application.Domain.Program;
using TaskManager.Application.Domain.Task;
using TaskManager.Application.Domain.Task.Events;
using TaskManager.Application.Messages.Repositories;
using TaskManager.Application.Messages.Serializer;

namespace TaskManager.DAL.Tests;

public sealed class TaskRepositoryTests : IDisposable
{
    private readonly Layer _layer = new();
    private readonly List<string> _replies = new();
    private readonly TaskSnapshot _task;
    private readonly TaskSnapshot _other;

    public TaskRepositoryTests()
    {
        _task = _layer.NewTask("Pump", "Fill", "Drain");
        _other = _layer.NewTask("Valve", "Drain");
    }

    public void Dispose() => _layer.Dispose();

    /// <summary>
    /// Matches only the aggregate with the given unique id, so a specification update can pick one
    /// task out of several.
    /// </summary>
    private sealed class UniqueIdIs(Guid uniqueId) : ISpecification<TaskAggregate>
    {
        public bool IsSatisfied(TaskAggregate candidate) => candidate.UniqueId == uniqueId;
    }

    private Task Reply(string reply)
    {
        _replies.Add(reply);
        return Task.CompletedTask;
    }

    private async Task Store(params TaskSnapshot[] tasks)
    {
        foreach (var task in tasks)
        {
            // The creation callback does nothing here; only the error handler matters during
            // setup.
            await _layer.Tasks.Send(new CreateTaskAggregate(new TaskAggregate(task), _ => Task.CompletedTask, _layer.Handler));
        }

        _layer.Events.Messages.Clear();
    }

    private Task<TaskAggregate?> Load(Guid uniqueId) => _layer.Tasks.Ask<TaskAggregate?>(new LoadTaskByUniqueId(uniqueId));

    private Task<bool> HasBeenSaved(TaskSnapshot task) => _layer.Serializer.Ask<bool>(new HasTaskBeenSaved(task));

    [Fact]
    public async Task StoreLetsOnCreatedLoadTheTaskBackAndSendsTaskStored()
    {
        var aggregate = new TaskAggregate(_task);
        aggregate.RecordEvent(new Recorded("made"));
        TaskAggregate? loaded = null;

        // The creation callback loads the task back by id, showing the task is already loadable
        // when the callback runs.
        await _layer.Tasks.Send(new CreateTaskAggregate(aggregate, async created => loaded = await Load(created.UniqueId), _layer.Handler));

        Assert.Equal(_task, loaded?.CreateSnapshot());
        Assert.Equal([new Recorded("made"), new TaskStored(_task)], _layer.Events.Messages);
    }

    [Fact]
    public async Task UpdateByComponentIdSendsTheUpdatesEventsAndTaskStored()
    {
        await Store(_task);

        await _layer.Tasks.Send(new UpdateTaskByComponentUId(_task.ComponentUId, task =>
        {
            // The task was stored just before, so the update receives it rather than null.
            task!.RecordEvent(new Recorded("updated"));
            return Task.CompletedTask;
        }, _layer.Handler, () => Reply("success"), ex => Reply("failure")));

        Assert.Equal([new Recorded("updated"), new TaskStored(_task)], _layer.Events.Messages);
        Assert.Equal(["success"], _replies);
    }

    [Fact]
    public async Task AnUpdateThatFindsNoTaskIsCalledWithNullAndStoresNothing()
    {
        await Store(_task);

        // For an unknown component id the update still runs with null, then success is reported,
        // and nothing is stored.
        await _layer.Tasks.Send(new UpdateTaskByComponentUId(Guid.NewGuid(),
            task => Reply(task is null ? "null" : "task"), _layer.Handler, () => Reply("success"), null));

        Assert.Equal(["null", "success"], _replies);
        Assert.Empty(_layer.Events.Messages);
    }

    [Fact]
    public async Task AFailingTaskUpdateGoesToOnFailureOrElseToTheErrorHandler()
    {
        await Store(_task);
        var failure = new InvalidOperationException("update failed");

        // With an onFailure callback the exception goes only there and not to the error handler.
        await _layer.Tasks.Send(new UpdateTaskByComponentUId(_task.ComponentUId, _ => throw failure,
            _layer.Handler, () => Reply("success"), ex => Reply(ex.Message)));
        Assert.Equal(["update failed"], _replies);
        Assert.Empty(_layer.Errors.Messages);

        // With both callbacks null, the same exception lands in the error handler instead.
        await _layer.Tasks.Send(new UpdateTaskByComponentUId(_task.ComponentUId, _ => throw failure,
            _layer.Handler, null, null));
        Assert.Equal([failure], _layer.Errors.Messages);
        Assert.Empty(_layer.Events.Messages);
    }

    [Fact]
    public async Task UpdateBySpecificationStoresOnlyTheTasksThatMeetIt()
    {
        await Store(_task, _other);
        var updated = new List<Guid>();

        await _layer.Tasks.Send(new UpdateTasksBySpecification(new UniqueIdIs(_other.UniqueId), tasks =>
        {
            updated.AddRange(tasks.Select(task => task.UniqueId));
            return Task.CompletedTask;
        }, _layer.Handler, () => Reply("success"), ex => Reply("failure")));

        Assert.Equal([_other.UniqueId], updated);
        Assert.Equal([new TaskStored(_other)], _layer.Events.Messages);
        Assert.Equal(["success"], _replies);
    }

    [Fact]
    public async Task AFailingSpecificationUpdateGoesToTheErrorHandlerThenOnFailure()
    {
        await Store(_task);
        var failure = new InvalidOperationException("update failed");

        // Unlike the component-id update, a failing specification update reaches the error handler
        // and also onFailure.
        await _layer.Tasks.Send(new UpdateTasksBySpecification(new UniqueIdIs(_task.UniqueId), _ => throw failure,
            _layer.Handler, () => Reply("success"), ex => Reply(ex.Message)));

        Assert.Equal([failure], _layer.Errors.Messages);
        Assert.Equal(["update failed"], _replies);
        Assert.Empty(_layer.Events.Messages);
    }

    [Fact]
    public async Task RemoveByComponentIdDropsTheTaskAndDeletesItsFile()
    {
        await Store(_task);
        // Serialize with a null callback writes the task's file, so the removal has a file to
        // delete.
        await _layer.Serializer.Send(new Serialize(_task, null));

        await _layer.Tasks.Send(new RemoveTaskByComponentUId(_task.ComponentUId, _layer.Handler,
            removed => Reply(removed.TaskName)));

        Assert.Equal(["Pump"], _replies);
        // TaskRemoved carries the unique id and the task's linked programs.
        Assert.Equal([new TaskRemoved(_task.UniqueId, _task.LinkedPrograms)], _layer.Events.Messages);
        Assert.False(File.Exists(_task.FileName));
        Assert.Null(await Load(_task.UniqueId));
        // The serializer no longer counts the task as saved after removal.
        Assert.False(await HasBeenSaved(_task));
    }

    [Fact]
    public async Task LookUpFindsTasksByUniqueIdComponentIdOrProgramName()
    {
        await Store(_task, _other);

        // Sorts ids so comparisons don't depend on the order the repository returns tasks.
        async Task<Guid[]> ByProgram(string name) =>
            (await _layer.Tasks.Ask<TaskAggregate[]>(new LoadTasksByProgramName(new ProgramName(name))))
            .Select(task => task.UniqueId).Order().ToArray();

        Assert.Equal(_task, (await Load(_task.UniqueId))?.CreateSnapshot());
        Assert.Equal(_other, (await _layer.Tasks.Ask<TaskAggregate?>(new LoadTaskByComponentUId(_other.ComponentUId)))?.CreateSnapshot());
        Assert.Null(await Load(Guid.NewGuid()));
        Assert.Equal([_task.UniqueId], await ByProgram("Fill"));
        // Drain is linked to both tasks and Mix to neither.
        Assert.Equal(new[] { _task.UniqueId, _other.UniqueId }.Order(), await ByProgram("Drain"));
        Assert.Empty(await ByProgram("Mix"));
    }

    [Fact]
    public async Task ResetDropsTheTasksTheirStreamsAndTheSerializersBaselines()
    {
        await Store(_task);
        await _layer.Serializer.Send(new Serialize(_task, null));

        await _layer.Tasks.Send(new ResetRepository(_layer.Handler));

        Assert.Null(await Load(_task.UniqueId));
        Assert.Empty(_layer.EventStore.Streams);
        Assert.False(await HasBeenSaved(_task));
        Assert.Equal([new RepositoryReseted()], _layer.Events.Messages);
    }

    [Fact]
    public async Task ADuplicateTaskGoesToTheErrorHandlerAndKeepsTheFirst()
    {
        await Store(_task);

        // Same unique id under another name: the creation callback never fires, and the stored
        // task keeps its first values.
        await _layer.Tasks.Send(new CreateTaskAggregate(new TaskAggregate(_task with { TaskName = "Copy" }),
            _ => Reply("created"), _layer.Handler));

        Assert.IsType<InvalidOperationException>(Assert.Single(_layer.Errors.Messages));
        Assert.Empty(_replies);
        Assert.Empty(_layer.Events.Messages);
        Assert.Equal(_task, (await Load(_task.UniqueId))?.CreateSnapshot());
    }
}
