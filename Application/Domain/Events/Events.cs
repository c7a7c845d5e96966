/*
 * Events for a repository reset and a stored task manager.
 */
namespace TaskManager.Application.Domain.Events;

public sealed record RepositoryReseted : DomainEvent;

public sealed record TaskManagerStored(Guid ComponentUId) : DomainEvent;
