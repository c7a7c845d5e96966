/*
 * Program events, each naming programs by ProgramName, their unique id; a rename carries old and
 * new.
 */
namespace TaskManager.Application.Domain.Program.Events;

public sealed record ProgramStored(ProgramName Name) : DomainEvent;

public sealed record ProgramNotFound(ProgramName Name) : DomainEvent;

public sealed record ProgramRemoved(ProgramName Name) : DomainEvent;

public sealed record ProgramRenamed(ProgramName OldName, ProgramName NewName) : DomainEvent;
