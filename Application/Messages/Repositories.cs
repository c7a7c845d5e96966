/*
 * The messages the repositories answer. A Handler, where given, hears the domain events of the
 * change; the callbacks run as the comments of the repositories say.
 */
using AgentModel.Specifications;
using FunctionalProgramming;
using TaskManager.Application.Domain;
using TaskManager.Application.Domain.Program;
using TaskManager.Application.Domain.Task;

namespace TaskManager.Application.Messages.Repositories;

using TaskManager = TaskManager.Application.Domain.TaskManager;

/// <summary>
/// OnSuccess takes a Unit and OnFailure no argument; the Handler may be null.
/// </summary>
public sealed record CreateProgram(
    Program Aggregate,
    DomainEventHandler? Handler,
    Func<Unit, Task> OnSuccess,
    Func<Task> OnFailure);

/// <summary>
/// The old name finds the program, since a program's name is its unique id; this message carries no
/// callback.
/// </summary>
public sealed record RenameProgram(ProgramName OldName, ProgramName NewName, DomainEventHandler? Handler);

public sealed record RemoveProgramByName(ProgramName Name, DomainEventHandler? Handler, Func<Unit, Task> OnSuccess);

public sealed record LoadProgramByName(ProgramName ProgramName);

public sealed record LoadAllProgramNames;

/// <summary>
/// The only message here whose handler is an Option rather than a nullable reference.
/// </summary>
public sealed record ResetRepository(Option<DomainEventHandler> Handler);

public sealed record CreateTaskManager(TaskManager Aggregate, DomainEventHandler? Handler);

/// <param name="OnExecuted">Given Unit.Default when the update ran, else the exception.</param>
public sealed record UpdateTaskManagerByComponentUId(
    Guid ComponentUId,
    Action<Option<TaskManager>> Update,
    DomainEventHandler? Handler,
    Func<object, Task> OnExecuted);

/// <summary>
/// Update is handed an Option of the task manager, so it may see None.
/// </summary>
public sealed record UpdateTaskManagerByTaskUId(Guid TaskUId, Action<Option<TaskManager>> Update, DomainEventHandler? Handler);

public sealed record LoadTaskManagerByComponentUId(Guid ComponentGuid);

public sealed record LoadTaskManagerByTaskUId(Guid TaskUId);

public sealed record LoadTaskManagerComponentUIdByTaskUId(Guid TaskUId);

public sealed record CreateTaskAggregate(
    TaskAggregate Aggregate,
    Func<TaskAggregate, Task> OnCreated,
    DomainEventHandler? Handler);

/// <summary>
/// Update may be given null, and both callbacks may themselves be null; OnFailure takes the
/// exception.
/// </summary>
public sealed record UpdateTaskByComponentUId(
    Guid ComponentUId,
    Func<TaskAggregate?, Task> Update,
    DomainEventHandler? Handler,
    Func<Task>? OnSuccess,
    Func<Exception, Task>? OnFailure);

/// <summary>
/// The specification's IsSatisfied is the rule that picks tasks; Update takes them together as one
/// FList.
/// </summary>
public sealed record UpdateTasksBySpecification(
    ISpecification<TaskAggregate> Specification,
    Func<FList<TaskAggregate>, Task> Update,
    DomainEventHandler? Handler,
    Func<Task> OnSuccess,
    Func<Exception, Task> OnFailure);

/// <summary>
/// Unlike the other messages here, the handler cannot be null; OnRemoved is given the removed
/// task's snapshot.
/// </summary>
public sealed record RemoveTaskByComponentUId(
    Guid ComponentUId,
    DomainEventHandler Handler,
    Func<TaskSnapshot, Task> OnRemoved);

public sealed record LoadTaskByUniqueId(Guid UniqueId);

public sealed record LoadTaskByComponentUId(Guid ComponentGuid);

/// <summary>
/// The example asks for the reply as a TaskAggregate array.
/// </summary>
public sealed record LoadTasksByProgramName(ProgramName ProgramName);
