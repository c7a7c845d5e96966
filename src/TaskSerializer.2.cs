/*
 * Reads and writes task files as indented JSON store models and remembers, per task unique id, the
 * store model last read or written, so callers can ask whether a task still matches its saved
 * form. Deserialize builds a TaskSnapshot with a new unique id from a file; Serialize writes a
 * snapshot and, on success, caches it and appends it to the event stream named by that id. Rename,
 * remove and reset keep files and the cache in step. File access goes through the file system
 * service, except renaming, which moves the file directly.
 */
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages.EventStore;
using FunctionalProgramming;
using TaskManager.Application;
using TaskManager.Application.Domain;
using TaskManager.Application.Domain.Task;
using TaskManager.Application.Messages.Serializer;
using TaskManager.DAL.StoreModels;
using TaskManager.DAL.Properties;
using Task = System.Threading.Tasks.Task;

namespace TaskManager.DAL;

internal sealed class TaskSerializer : BaseReplyAgent
{
    private readonly IAgent<Exception> _errorHandler;
    private readonly IEventStore _eventStore;

    private readonly IFileSystemService _fileSystemService;
    private readonly JsonSerializerOptions _options;
    /// <summary>
    /// Last saved or loaded store model per task unique id, compared against in HasTaskBeenSaved.
    /// </summary>
    private readonly Dictionary<Guid, TaskStoreModel> _savedTaskComponents;

    public TaskSerializer(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent, IEventStore eventStore,
        IFileSystemService fileSystemService)
        : base(errorHandler, null, logAgent)
    {
        // The all-ranges encoder writes non-ASCII text unescaped, and the FList converter lets
        // program link lists round-trip.
        _options = new JsonSerializerOptions
        {
            AllowTrailingCommas = true, WriteIndented = true,
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
            Converters = { new FListJsonConverter<ProgramLinkStoreModel>() }
        };
        _errorHandler = errorHandler;
        _eventStore = eventStore;
        _fileSystemService = fileSystemService;
        _savedTaskComponents = new Dictionary<Guid, TaskStoreModel>();
        RegisterAskHandler<HasTaskBeenSaved, bool>(Handle);
        RegisterHandler<Serialize>(Handle);
        RegisterHandler<RenameFile>(Handle);
        RegisterHandler<RemoveFile>(Handle);
        RegisterHandler<ResetSerializer>(Handle);
        RegisterAskHandler<Deserialize, Result<TaskSnapshot>>(HandleAsk);
    }

    private Task<Result<TaskSnapshot>> HandleAsk(Deserialize c)
    {
        // Opens c.FileName as given, whereas writing swaps in Constants.TaskFileExtension; any
        // exception, including a null read, becomes a failed result.
        return Prelude.TryCatch(() => _fileSystemService.Execute(async stream =>
        {
            stream.Seek(0, SeekOrigin.Begin);
            var result = await JsonSerializer.DeserializeAsync<TaskStoreModel>(stream, _options);
            return result.AsOption().Match(storeModel =>
            {
                // A new unique id per read, so loading the same file twice gives two separate
                // tasks and cache entries.
                var uniqueId = Guid.NewGuid();
                _savedTaskComponents[uniqueId] = storeModel;
                // The task name is the file name without directory or extension, e.g. a path
                // ending in Pump.json gives Pump.
                var name = Path.GetFileNameWithoutExtension(c.FileName);
                // Link errors start empty and are not part of the store model.
                return new TaskSnapshot(uniqueId, c.ComponentUId, c.FileName, name, storeModel.Priority.CreateParameter(),
                    storeModel.Period.CreateParameter(), storeModel.RunCount.CreateRunCountParameter(),
                    new WatchDog(storeModel.IsTimerOn, storeModel.Time, storeModel.Sensitivity),
                    storeModel.ProgramLimit,
                    storeModel.ProgramLinks.Select(item => item.CreateProgramLink()).ToFList(),
                    FList<ProgramLinkError>.Empty);
            }, () => throw new InvalidOperationException());
        }, c.FileName, new FileStreamOptions { Mode = FileMode.Open, Access = FileAccess.Read, Options = FileOptions.Asynchronous }));
    }

    private bool Handle(HasTaskBeenSaved c)
    {
        // False for tasks never read or written, or whose last write failed; otherwise compares a
        // fresh store model with the cached one using TaskStoreModel's == operator.
        var isSaved = _savedTaskComponents.GetValueOrDefault(c.Task.UniqueId);
        if (isSaved is null) return false;
        var task = TaskStoreModel.From(c.Task);
        return task == isSaved;
    }

    private void Handle(ResetSerializer c)
    {
        // Only the cache is cleared; files on disk stay.
        _savedTaskComponents.Clear();
    }

    private void Handle(RemoveFile command)
    {
        // The cache entry goes first, so if the delete throws the task already reads as unsaved.
        _savedTaskComponents.Remove(command.TaskUId);
        _fileSystemService.DeleteFile(Path.ChangeExtension(command.FileName, Constants.TaskFileExtension));
    }

    private static void Handle(RenameFile c)
    {
        // The new name is resolved in the old file's directory; an old path for which
        // GetDirectoryName returns null throws.
        var newFileName = Path.Combine(Path.GetDirectoryName(c.OldFileName) ?? throw new InvalidOperationException(),
            Path.ChangeExtension(c.NewFileName, Constants.TaskFileExtension));
        // A file already at the new name is kept and the move throws; both names get the task
        // file extension.
        File.Move(Path.ChangeExtension(c.OldFileName, Constants.TaskFileExtension), newFileName, false);
    }

    private Task Handle(Serialize c)
    {
        // Directory creation and writing failures are caught and routed to the error handler
        // rather than escaping.
        return Prelude.TryCatch(async () =>
            {
                var directoryPath = Path.GetDirectoryName(c.Snapshot.FileName) ??
                                    throw new InvalidOperationException(
                                        string.Format(Resources.DirectoryNotDefined, c.Snapshot.TaskName));
                _fileSystemService.CreateDirectoryIfNotExist(directoryPath);
                // FileMode.Create truncates an existing file, so each save rewrites the whole
                // file.
                await _fileSystemService.Execute(
                    stream => JsonSerializer.SerializeAsync(stream, TaskStoreModel.From(c.Snapshot),
                        _options),
                    Path.ChangeExtension(c.Snapshot.FileName, Constants.TaskFileExtension),
                    new FileStreamOptions
                    {
                        Mode = FileMode.Create, Access = FileAccess.Write, Options = FileOptions.Asynchronous
                    });
            })
            .Match(async _ =>
                {
                    // Cached only after the write succeeded, so HasTaskBeenSaved stays true until
                    // the task changes.
                    _savedTaskComponents[c.Snapshot.UniqueId] = TaskStoreModel.From(c.Snapshot);
                    // Stream name matches the repository's StreamNameFrom, which ResetRepository
                    // uses to drop it.
                    await _eventStore.Send(new AppendSnapshotToStream(c.Snapshot.UniqueId.ToString(), c.Snapshot));
                    await (c.OnSerialized?.Invoke(c.Snapshot) ?? Task.CompletedTask);
                },
                async ex =>
                {
                    await _errorHandler.Send(ex);
                    // A failed write drops the cache entry so the task reads as unsaved, and
                    // OnSerialized is not called.
                    _savedTaskComponents.Remove(c.Snapshot.UniqueId);
                });
    }
}
