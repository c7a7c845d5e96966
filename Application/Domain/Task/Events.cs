/*
 * Task events: a store carries the whole snapshot, a removal the id and program links.
 */
using FunctionalProgramming;

namespace TaskManager.Application.Domain.Task.Events;

public sealed record TaskStored(TaskSnapshot Snapshot) : DomainEvent;

public sealed record TaskRemoved(Guid UniqueId, FList<ProgramLink> LinkedPrograms) : DomainEvent;
