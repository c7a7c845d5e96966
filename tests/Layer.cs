/*
 * The data layer's agents joined as the example joins them, with task files in a fresh temporary
 * folder, and agents that keep what they are sent so that a test can read it.
 */
using AgentModel.Contract;
using AgentModel.Implementations;
using FunctionalProgramming;
using TaskManager.Application;
using TaskManager.Application.Domain;
using TaskManager.Application.Domain.Program;
using TaskManager.Application.Domain.Task;

namespace TaskManager.DAL.Tests;

internal sealed class Recorder<T> : IAgent<T>
{
    public List<T> Messages { get; } = new();

    public Task Send(T message)
    {
        Messages.Add(message);
        return Task.CompletedTask;
    }
}

/// <summary>
/// An event that a test records on an aggregate, to see it forwarded.
/// </summary>
internal sealed record Recorded(string What) : DomainEvent;

internal sealed class Layer : IDisposable
{
    public Layer()
    {
        Directory.CreateDirectory(Folder);
        EventStore = new InMemoryEventStore(Errors);
        Serializer = new TaskSerializer(Errors, new Recorder<AgentModel.LogMessage>(), EventStore, new FileSystemService());
        Tasks = new TaskRepository(Errors, new Recorder<AgentModel.LogMessage>(), EventStore, Serializer);
        Programs = new ProgramRepository(Errors);
        TaskManagers = new TaskManagerRepository(Errors, new Recorder<AgentModel.LogMessage>(), EventStore);
        Handler = new DomainEventHandler(Events);
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "dal-tests-" + Guid.NewGuid());
    public Recorder<Exception> Errors { get; } = new();
    public Recorder<DomainEvent> Events { get; } = new();
    public DomainEventHandler Handler { get; }
    public InMemoryEventStore EventStore { get; }
    public TaskSerializer Serializer { get; }
    public TaskRepository Tasks { get; }
    public ProgramRepository Programs { get; }
    public TaskManagerRepository TaskManagers { get; }

    public TaskSnapshot NewTask(string name, params string[] programs) => new(
        Guid.NewGuid(),
        Guid.NewGuid(),
        Path.Combine(Folder, name + Constants.TaskFileExtension),
        name,
        new Parameter("0", "10", "3", typeof(int), "5", 1),
        new Parameter("0.5", "60", "2.5", typeof(double), "1", 2),
        new RunCountParameter(new Parameter("0", "100", "0", typeof(int), "0", 3), "12", true),
        new WatchDog(true, 30, 2),
        4,
        programs.Select((program, i) => new ProgramLink(new ProgramName(program), i + 1)).ToFList(),
        FList.Empty);

    public void Dispose() => Directory.Delete(Folder, true);
}
