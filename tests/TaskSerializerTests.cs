/*
 * Exercises the task serializer through `_layer.Serializer`. Serialize writes a JSON task file and
 * appends the snapshot to the event store stream of the task's unique id. After a save,
 * HasTaskBeenSaved and LoadTaskChangeTrackingModel report against the saved values, so later
 * changes make a task count as unsaved. Deserialize returns a Result that fails, rather than
 * throws, for a missing file or one holding JSON null. Rename and remove work on files inside
 * `_layer.Folder`, and their failures go to the error handler.
 */
using System.Text.Json;
using FunctionalProgramming;
using TaskManager.Application.Domain.Task;
using TaskManager.Application.Messages.Serializer;

namespace TaskManager.DAL.Tests;

public sealed class TaskSerializerTests : IDisposable
{
    private readonly Layer _layer = new();
    private readonly TaskSnapshot _task;

    public TaskSerializerTests()
    {
        _task = _layer.NewTask("Pump", "Fill", "Drain");
    }

    public void Dispose() => _layer.Dispose();

    private Task Save(TaskSnapshot task) => _layer.Serializer.Send(new Serialize(task, null));

    private Task<bool> HasBeenSaved(TaskSnapshot task) => _layer.Serializer.Ask<bool>(new HasTaskBeenSaved(task));

    private Task<Result<TaskSnapshot>> Open(string fileName, Guid componentUId) =>
        _layer.Serializer.Ask<Result<TaskSnapshot>>(new Deserialize(fileName, componentUId));

    [Fact]
    public async Task SaveWritesAJsonTaskFileAndAppendsTheSnapshotToTheTasksStream()
    {
        // Saved under a name without extension, yet read back below at `_task.FileName`.
        var task = _task with { FileName = Path.Combine(_layer.Folder, "Pump") };
        var serialized = new List<TaskSnapshot>();

        await _layer.Serializer.Send(new Serialize(task, saved =>
        {
            serialized.Add(saved);
            return Task.CompletedTask;
        }));

        using var json = JsonDocument.Parse(File.ReadAllText(_task.FileName));
        // Two ProgramLinks entries, one for each program the task links.
        Assert.Equal(2, json.RootElement.GetProperty("ProgramLinks").GetArrayLength());
        Assert.Equal([task], _layer.EventStore.Streams[task.UniqueId.ToString()]);
        Assert.Equal([task], serialized);
    }

    [Fact]
    public async Task OpenGivesEveryValueBackUnderANewUniqueIdAndTheFilesName()
    {
        var componentUId = Guid.NewGuid();
        // The file stores "Old name", but the opened snapshot is expected to carry `_task`'s name,
        // so opening takes the name from the file name.
        await Save(_task with { TaskName = "Old name" });

        var opened = (await Open(_task.FileName, componentUId)).Match(snapshot => snapshot, ex => throw ex);

        Assert.NotEqual(_task.UniqueId, opened.UniqueId);
        // Apart from the fresh unique id and the given component id, every value matches `_task`.
        Assert.Equal(_task with { UniqueId = opened.UniqueId, ComponentUId = componentUId }, opened);
        // An opened task counts as saved straight away.
        Assert.True(await HasBeenSaved(opened));
    }

    [Fact]
    public async Task ATaskChangedAfterSavingCountsAsUnsaved()
    {
        await Save(_task);

        var model = await _layer.Serializer.Ask<Option<TaskChangeTrackingModel>>(new LoadTaskChangeTrackingModel(_task.UniqueId));

        Assert.True(await HasBeenSaved(_task));
        // A changed WatchDog makes the same task count as unsaved; a task that was never saved,
        // and an unknown id, have nothing saved to compare against.
        Assert.False(await HasBeenSaved(_task with { WatchDog = new WatchDog(false, 30, 2) }));
        Assert.False(await HasBeenSaved(_layer.NewTask("Valve")));
        Assert.Equal(default, await _layer.Serializer.Ask<Option<TaskChangeTrackingModel>>(new LoadTaskChangeTrackingModel(Guid.NewGuid())));
        var tracked = model.Match(found => found, () => throw new InvalidOperationException("no model"));
        // Priority, Period and RunCount are held as strings in the tracking model.
        Assert.Equal(("3", "2.5", "12", true, 30, 2, true), (tracked.Priority, tracked.Period, tracked.RunCount,
            tracked.IsTimerOn, tracked.Time, tracked.Sensitivity, tracked.IsRunCountEnabled));
        // Programs appear in the order given to NewTask, each paired with a number.
        Assert.Equal([new("Fill", 1), new ProgramChangeTrackingModel("Drain", 2)], tracked.Programs);
    }

    [Fact]
    public async Task RenameFileMovesTheFileWithinItsFolder()
    {
        await Save(_task);

        await _layer.Serializer.Send(new RenameFile(_task.FileName, "Renamed"));

        // RenameFile takes a bare name and keeps the folder and the .task extension.
        Assert.False(File.Exists(_task.FileName));
        Assert.True(File.Exists(Path.Combine(_layer.Folder, "Renamed.task")));

        // A name that another task file uses is refused, and that file is kept.
        var other = _layer.NewTask("Valve");
        await Save(other);
        await _layer.Serializer.Send(new RenameFile(other.FileName, "Renamed"));

        // Renaming onto an existing file name gives an IOException, and the source file stays.
        Assert.IsType<IOException>(Assert.Single(_layer.Errors.Messages));
        Assert.True(File.Exists(other.FileName));
    }

    [Fact]
    public async Task RemoveFileDeletesTheFileAndItsBaseline()
    {
        await Save(_task);

        await _layer.Serializer.Send(new RemoveFile(_task.FileName, _task.UniqueId));

        Assert.False(File.Exists(_task.FileName));
        Assert.False(await HasBeenSaved(_task));

        // A file name given without the extension removes the file that saving wrote.
        await Save(_task);
        // A path without extension still finds the saved file.
        await _layer.Serializer.Send(new RemoveFile(Path.ChangeExtension(_task.FileName, null), _task.UniqueId));

        Assert.False(File.Exists(_task.FileName));
    }

    [Fact]
    public async Task SavingATaskWithoutADirectoryReportsItAndLeavesTheTaskUnsaved()
    {
        await Save(_task);

        // An empty file name has no directory; the error message names the task.
        await Save(_task with { FileName = "" });

        Assert.Equal("The directory of task Pump is not defined.", Assert.Single(_layer.Errors.Messages).Message);
        // The failed save also leaves the task unsaved, and its stream still holds only the first
        // save's snapshot.
        Assert.False(await HasBeenSaved(_task));
        Assert.Single(_layer.EventStore.Streams[_task.UniqueId.ToString()]);
    }

    [Fact]
    public async Task OpeningAMissingFileOrOneHoldingNullGivesAFailedResult()
    {
        var holdingNull = Path.Combine(_layer.Folder, "Null.task");
        await File.WriteAllTextAsync(holdingNull, "null");

        var missing = await Open(Path.Combine(_layer.Folder, "Missing.task"), Guid.NewGuid());
        var empty = await Open(holdingNull, Guid.NewGuid());

        Assert.IsType<FileNotFoundException>(missing.Match<Exception?>(_ => null, ex => ex));
        // A file holding null deserializes to nothing, reported inside the Result as an
        // InvalidOperationException.
        Assert.IsType<InvalidOperationException>(empty.Match<Exception?>(_ => null, ex => ex));
    }
}
