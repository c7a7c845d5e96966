/*
 * A task manager aggregate that only exposes the snapshot it was built with: its UniqueId and
 * ComponentUId, and, through CreateSnapshot, that same instance with its task ids.
 */
using FunctionalProgramming;

namespace TaskManager.Application.Domain;

/// <param name="TaskUIds">The unique ids of the task manager's tasks.</param>
public sealed record TaskManagerSnapshot(Guid UniqueId, Guid ComponentUId, FList<Guid> TaskUIds);

public sealed class TaskManager : AggregateRoot
{
    private readonly TaskManagerSnapshot _snapshot;

    public TaskManager(TaskManagerSnapshot snapshot)
    {
        _snapshot = snapshot;
    }

    public Guid UniqueId => _snapshot.UniqueId;

    public Guid ComponentUId => _snapshot.ComponentUId;

    public TaskManagerSnapshot CreateSnapshot() => _snapshot;
}
