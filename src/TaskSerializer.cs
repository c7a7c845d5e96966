/*
 * Reads and writes task files as JSON and keeps, per task unique id, the store model last loaded
 * or saved, so callers can tell whether a task has unsaved changes. Each request arrives as a
 * message that goes to a registered handler. Loading fills the cache under a fresh id. Saving
 * refreshes the cache entry and appends the snapshot to the event store. Removing or resetting
 * drops entries, and renaming moves the file on disk without touching the cache.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using FunctionalProgramming;
using TaskManager.Application;
using TaskManager.Application.Domain;
using TaskManager.Application.Domain.Task;
using TaskManager.Application.Messages.Serializer;
using TaskManager.DAL.Properties;
using TaskManager.DAL.StoreModels;
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;

namespace TaskManager.DAL;

internal sealed class TaskSerializer :BaseReplyAgent
{
    private readonly IAgent<Exception> _errorHandler;
    private readonly IEventStore _eventStore;
    private readonly IFileSystemService _fileSystemService;
    private readonly JsonSerializerOptions _options;
    /// <summary>
    /// Keyed by the task's unique id, this holds the store model as it was last read from or
    /// written to disk, and serves as the baseline for change detection.
    /// </summary>
    private readonly Dictionary<Guid, TaskStoreModel> _savedTaskComponents;

    public TaskSerializer(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logAgent,
        IEventStore eventStore,
        IFileSystemService fileSystemService
    ) : base(errorHandler, logAgent)
    {
        // Reading accepts trailing commas and output is indented. The all-ranges encoder writes
        // non-ASCII text unescaped, and the registered converter lets the program link list be
        // read and written.
        _options =
            new JsonSerializerOptions
            {
                AllowTrailingCommas = true,
                WriteIndented = true,
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
                Converters =
                {
                    new FListJsonConverter<ProgramLinkStoreModel>(),
                },
            };
        _errorHandler = errorHandler;
        _eventStore = eventStore;
        _fileSystemService = fileSystemService;
        _savedTaskComponents = new Dictionary<Guid, TaskStoreModel>();

        RegisterAskHandler<LoadTaskChangeTrackingModel, Option<TaskChangeTrackingModel>>(Handle);
        RegisterAskHandler<HasTaskBeenSaved, bool>(Handle);
        RegisterHandler<Serialize>(Handle);
        RegisterHandler<RenameFile>(Handle);
        RegisterHandler<RemoveFile>(Handle);
        RegisterHandler<ResetSerializer>(Handle);
        RegisterAskHandler<Deserialize, Result<TaskSnapshot>>(HandleAsk);
    }

    private Option<TaskChangeTrackingModel> Handle(LoadTaskChangeTrackingModel c)
    {
        // Yields None when the task has never been loaded or saved; otherwise it returns the
        // values from the cached store model, not from the live task.
        return _savedTaskComponents.GetValueOrNone(c.TaskUId)
            .Map(model => new TaskChangeTrackingModel(
                model.Priority.Value,
                model.Period.Value,
                model.RunCount.RunCountValue,
                model.IsTimerOn,
                model.Time,
                model.Sensitivity,
                model.ProgramLinks.Select(link => new ProgramChangeTrackingModel(link.ProgramName, link.Order)),
                model.RunCount.IsEnabled
            ));
    }

    private Task<Result<TaskSnapshot>> HandleAsk(Deserialize c)
    {
        return Prelude.TryCatch(() => _fileSystemService
            .Execute(async stream =>
                {
                    // Rewinds the stream so the whole file is read from its start.
                    stream.Seek(0, SeekOrigin.Begin);
                    // A file holding the JSON literal null deserializes to null and ends in an
                    // InvalidOperationException inside the TryCatch wrapper.
                    return (await JsonSerializer.DeserializeAsync<TaskStoreModel>(stream, _options))
                        .AsOption()
                        .Match<TaskSnapshot>(
                            storeModel =>
                            {
                                // Every load gets a new id, so loading the same file twice
                                // produces two independent cache entries and snapshots.
                                var uniqueId = Guid.NewGuid();
                                _savedTaskComponents[uniqueId] = storeModel;
                                // The task name is the file name without directory or extension;
                                // for example, "dir/Pump.xyz" gives "Pump".
                                var taskName = Path.GetFileNameWithoutExtension(c.FileName);
                                return new TaskSnapshot(
                                    uniqueId,
                                    c.ComponentUId,
                                    c.FileName,
                                    taskName,
                                    storeModel.Priority.CreateParameter(),
                                    storeModel.Period.CreateParameter(),
                                    storeModel.RunCount.CreateRunCountParameter(),
                                    new WatchDog(storeModel.IsTimerOn, storeModel.Time, storeModel.Sensitivity),
                                    storeModel.ProgramLimit,
                                    storeModel.ProgramLinks.Select(item => item.CreateProgramLink()).ToFList(),
                                    FList.Empty
                                );
                            },
                            () => throw new InvalidOperationException()
                        );
                },
                c.FileName,
                new FileStreamOptions { Mode = FileMode.Open, Access = FileAccess.Read, Options = FileOptions.Asynchronous })
        );
    }

    private bool Handle(HasTaskBeenSaved c)
    {
        var model = _savedTaskComponents.GetValueOrDefault(c.Task.UniqueId);
        // A task counts as saved only when a cached model exists and equals, by record equality,
        // the model built from the task's current state. A task that was never loaded or saved, or
        // whose save failed, reports false.
        return model is not null && TaskStoreModel.From(c.Task) == model;
    }

    /// <summary>
    /// Clears every baseline, so all tasks count as unsaved until they are loaded or saved again.
    /// </summary>
    private void Handle(ResetSerializer c) { _savedTaskComponents.Clear(); }

    private void Handle(RemoveFile command)
    {
        // The cache entry is dropped before the delete, so it is gone even if deleting the file
        // throws.
        _savedTaskComponents.Remove(command.TaskUId);
        _fileSystemService.DeleteFile(Path.ChangeExtension(command.FileName, Constants.TaskFileExtension));
    }

    private static void Handle(RenameFile c)
    {
        // The new name goes in the old file's directory, and both names get the task extension.
        // For example, old "dir/a" and new "b" move "dir/a" plus extension to "dir/b" plus
        // extension. A path whose directory cannot be determined, such as a root, throws.
        var newFileName = Path.Combine(
            Path.GetDirectoryName(c.OldFileName) ?? throw new InvalidOperationException(),
            Path.ChangeExtension(c.NewFileName, Constants.TaskFileExtension)
        );
        // Overwrite is false, so a target name that another file already uses throws and that
        // file is kept. The cache needs no update because it is keyed by id, not by file name.
        File.Move(Path.ChangeExtension(c.OldFileName, Constants.TaskFileExtension), newFileName, false);
    }

    private Task Handle(Serialize c)
    {
        return Prelude.TryCatch(async Task () =>
            {
                var directoryPath = Path.GetDirectoryName(c.Snapshot.FileName)
                                    ?? throw new InvalidOperationException(
                                        string.Format(Resources.DirectoryNotDefined, c.Snapshot.TaskName));
                // The directory is created first so that writing a task into a new folder does not
                // fail.
                _fileSystemService.CreateDirectoryIfNotExist(directoryPath);
                // FileMode.Create truncates any existing file, so the file holds only the new
                // JSON.
                await _fileSystemService.Execute(
                    async stream => await JsonSerializer.SerializeAsync(stream, TaskStoreModel.From(c.Snapshot), _options),
                    Path.ChangeExtension(c.Snapshot.FileName, Constants.TaskFileExtension),
                    new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Options = FileOptions.Asynchronous }
                );
            })
            .Match(
                async _ =>
                {
                    // The cache takes the new baseline only after a successful write. The snapshot
                    // is then appended to the event stream named by the task id, and the caller's
                    // optional callback runs last.
                    _savedTaskComponents[c.Snapshot.UniqueId] = TaskStoreModel.From(c.Snapshot);
                    await _eventStore
                        .Send(new AppendSnapshotToStream(c.Snapshot.UniqueId.ToString(), c.Snapshot));
                    await (c.OnSerialized?.Invoke(c.Snapshot) ?? Task.CompletedTask);
                },
                async ex =>
                {
                    await _errorHandler.Send(ex);
                    // Removing the entry after a failure makes HasTaskBeenSaved report false and
                    // LoadTaskChangeTrackingModel return None for this task.
                    _savedTaskComponents.Remove(c.Snapshot.UniqueId);
                }
            );
    }
}
