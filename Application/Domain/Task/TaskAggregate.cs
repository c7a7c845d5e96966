/*
 * A task aggregate wraps one TaskSnapshot and adds no state beyond its recorded events: UniqueId
 * reads from the snapshot, and CreateSnapshot returns that same instance rather than a copy.
 */
using FunctionalProgramming;

namespace TaskManager.Application.Domain.Task;

/// <param name="TaskName">The file name without its directory and extension.</param>
public sealed record TaskSnapshot(
    Guid UniqueId,
    Guid ComponentUId,
    string FileName,
    string TaskName,
    Parameter Priority,
    Parameter Period,
    RunCountParameter RunCount,
    WatchDog WatchDog,
    int ProgramLimit,
    FList<ProgramLink> LinkedPrograms,
    FList<ProgramLinkError> ProgramLinkErrors);

public sealed class TaskAggregate : AggregateRoot
{
    private readonly TaskSnapshot _snapshot;

    public TaskAggregate(TaskSnapshot snapshot)
    {
        _snapshot = snapshot;
    }

    public Guid UniqueId => _snapshot.UniqueId;

    public TaskSnapshot CreateSnapshot() => _snapshot;
}
