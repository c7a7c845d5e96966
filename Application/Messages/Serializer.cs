/*
 * The messages the task serializer answers, and the values of a task that tell whether it has
 * changed since its file was last read or written.
 */
using TaskManager.Application.Domain.Task;

namespace TaskManager.Application.Messages.Serializer;

public sealed record LoadTaskChangeTrackingModel(Guid TaskUId);

public sealed record HasTaskBeenSaved(TaskSnapshot Task);

public sealed record Serialize(TaskSnapshot Snapshot, Func<TaskSnapshot, Task>? OnSerialized);

public sealed record RenameFile(string OldFileName, string NewFileName);

public sealed record RemoveFile(string FileName, Guid TaskUId);

public sealed record ResetSerializer;

public sealed record Deserialize(string FileName, Guid ComponentUId);

public sealed record TaskChangeTrackingModel(
    string Priority,
    string Period,
    string RunCount,
    bool IsTimerOn,
    int Time,
    int Sensitivity,
    IEnumerable<ProgramChangeTrackingModel> Programs,
    bool IsRunCountEnabled);

public sealed record ProgramChangeTrackingModel(string ProgramName, int Order);
