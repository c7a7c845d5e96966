/*
 * Exercises the task-manager repository through `_layer.TaskManagers`, checking published events,
 * the event store's streams, and lookups by component id or task id. Each test instance builds one
 * snapshot with random ids and exactly one task id. Store() persists that snapshot and then clears
 * the events, so later assertions see only the command under test. Both update commands pass the
 * update callback an Option of the found task manager. The component-id variant also reports an
 * outcome object to its last callback: Unit.Default after a stored update, or the exception an
 * update threw.
 */
using FunctionalProgramming;
using TaskManager.Application.Domain;
using TaskManager.Application.Domain.Events;
using TaskManager.Application.Messages.Repositories;

namespace TaskManager.DAL.Tests;

using TaskManager = TaskManager.Application.Domain.TaskManager;

public sealed class TaskManagerRepositoryTests : IDisposable
{
    private readonly Layer _layer = new();
    /// <summary>
    /// Fresh random ids per instance keep tests independent; the task list holds exactly one id,
    /// which TaskUId relies on.
    /// </summary>
    private readonly TaskManagerSnapshot _snapshot = new(Guid.NewGuid(), Guid.NewGuid(), FList<Guid>.Empty.AddFirst(Guid.NewGuid()));

    public void Dispose() => _layer.Dispose();

    /// <summary>
    /// Single() would throw unless exactly one task id exists, which the field initializer ensures.
    /// </summary>
    private Guid TaskUId => _snapshot.TaskUIds.Single();

    private async Task Store()
    {
        await _layer.TaskManagers.Send(new CreateTaskManager(new TaskManager(_snapshot), _layer.Handler));
        _layer.Events.Messages.Clear();
    }

    [Fact]
    public async Task StoreOpensItsEventStreamAndSendsTaskManagerStored()
    {
        var taskManager = new TaskManager(_snapshot);
        taskManager.RecordEvent(new Recorded("made"));

        await _layer.TaskManagers.Send(new CreateTaskManager(taskManager, _layer.Handler));

        // Storing opens a stream keyed by the unique id's string form but writes nothing into it.
        Assert.Empty(_layer.EventStore.Streams[_snapshot.UniqueId.ToString()]);
        Assert.Equal([new Recorded("made"), new TaskManagerStored(_snapshot.ComponentUId)], _layer.Events.Messages);
    }

    [Fact]
    public async Task UpdateByComponentIdHandsTheTaskManagerToTheUpdateAndStoresIt()
    {
        await Store();
        var seen = new List<Guid>();
        var executed = new List<object>();

        await _layer.TaskManagers.Send(new UpdateTaskManagerByComponentUId(_snapshot.ComponentUId,
            found => found.Tap(taskManager =>
            {
                seen.Add(taskManager.UniqueId);
                taskManager.RecordEvent(new Recorded("updated"));
            }), _layer.Handler, result =>
            {
                executed.Add(result);
                return Task.CompletedTask;
            }));

        Assert.Equal([_snapshot.UniqueId], seen);
        Assert.Equal([new Recorded("updated"), new TaskManagerStored(_snapshot.ComponentUId)], _layer.Events.Messages);
        // A successful update reports Unit.Default to the outcome callback.
        Assert.Equal([Unit.Default], executed);
    }

    [Fact]
    public async Task UpdateByComponentIdHandsAFailingUpdatesExceptionToOnExecuted()
    {
        await Store();
        var failure = new InvalidOperationException("update failed");
        var executed = new List<object>();

        await _layer.TaskManagers.Send(new UpdateTaskManagerByComponentUId(_snapshot.ComponentUId,
            _ => throw failure, _layer.Handler, result =>
            {
                executed.Add(result);
                return Task.CompletedTask;
            }));

        Assert.Equal([failure], executed);
        Assert.Empty(_layer.Events.Messages);
    }

    [Fact]
    public async Task AnUpdateThatFindsNothingIsCalledWithNoneAndStoresNothing()
    {
        await Store();
        var calls = new List<bool>();

        await _layer.TaskManagers.Send(new UpdateTaskManagerByTaskUId(Guid.NewGuid(),
            found => calls.Add(found.Match(_ => true, () => false)), _layer.Handler));
        await _layer.TaskManagers.Send(new UpdateTaskManagerByComponentUId(Guid.NewGuid(),
            found => calls.Add(found.Match(_ => true, () => false)), _layer.Handler, _ => Task.CompletedTask));

        Assert.Equal([false, false], calls);
        Assert.Empty(_layer.Events.Messages);
    }

    [Fact]
    public async Task UpdateByTaskIdHandsTheTaskManagerHoldingTheTaskToTheUpdate()
    {
        await Store();
        var seen = new List<Guid>();

        await _layer.TaskManagers.Send(new UpdateTaskManagerByTaskUId(TaskUId,
            found => found.Tap(taskManager => seen.Add(taskManager.ComponentUId)), _layer.Handler));

        Assert.Equal([_snapshot.ComponentUId], seen);
        Assert.Equal([new TaskManagerStored(_snapshot.ComponentUId)], _layer.Events.Messages);
    }

    [Fact]
    public async Task LookUpFindsTheTaskManagerByComponentIdOrByTaskId()
    {
        await Store();

        var byComponent = await _layer.TaskManagers.Ask<TaskManager?>(new LoadTaskManagerByComponentUId(_snapshot.ComponentUId));
        var byTask = await _layer.TaskManagers.Ask<TaskManager?>(new LoadTaskManagerByTaskUId(TaskUId));
        // Asks for the component id of the task manager holding a task; a known task gives Some,
        // an unknown one the default Option.
        var componentUId = await _layer.TaskManagers.Ask<Option<Guid>>(new LoadTaskManagerComponentUIdByTaskUId(TaskUId));
        var unknown = await _layer.TaskManagers.Ask<Option<Guid>>(new LoadTaskManagerComponentUIdByTaskUId(Guid.NewGuid()));

        // Both lookups rebuild a snapshot equal to the stored one.
        Assert.Equal(_snapshot, byComponent?.CreateSnapshot());
        Assert.Equal(_snapshot, byTask?.CreateSnapshot());
        Assert.Equal(Prelude.Some(_snapshot.ComponentUId), componentUId);
        Assert.Equal(default(Option<Guid>), unknown);
        Assert.Null(await _layer.TaskManagers.Ask<TaskManager?>(new LoadTaskManagerByTaskUId(Guid.NewGuid())));
    }

    [Fact]
    public async Task ResetDropsTheTaskManagersAndTheirStreams()
    {
        await Store();

        await _layer.TaskManagers.Send(new ResetRepository(_layer.Handler));

        // Reset removes the streams themselves, not just their contents.
        Assert.Empty(_layer.EventStore.Streams);
        Assert.Null(await _layer.TaskManagers.Ask<TaskManager?>(new LoadTaskManagerByComponentUId(_snapshot.ComponentUId)));
        Assert.Equal([new RepositoryReseted()], _layer.Events.Messages);
    }

    [Fact]
    public async Task ADuplicateTaskManagerGoesToTheErrorHandlerAndChangesNothing()
    {
        await Store();

        // Only the component id differs from the stored snapshot, and the create is refused with
        // an InvalidOperationException.
        await _layer.TaskManagers.Send(new CreateTaskManager(new TaskManager(_snapshot with { ComponentUId = Guid.NewGuid() }), _layer.Handler));

        Assert.IsType<InvalidOperationException>(Assert.Single(_layer.Errors.Messages));
        Assert.Empty(_layer.Events.Messages);
        // Still one stream, so the refused create opened none, and the original stays loadable.
        Assert.Single(_layer.EventStore.Streams);
        Assert.NotNull(await _layer.TaskManagers.Ask<TaskManager?>(new LoadTaskManagerByComponentUId(_snapshot.ComponentUId)));
    }
}
