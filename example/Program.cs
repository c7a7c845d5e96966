/*
 * The example start: plays the application's part once. It joins the data layer's agents, then
 * stores programs, a task manager and a task, saves the task to a file in the folder it is given,
 * opens that file again, removes the task and resets the stores, printing every event, reply and
 * error on the way.
 */
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using FunctionalProgramming;
using TaskManager.Application;
using TaskManager.Application.Domain;
using TaskManager.Application.Domain.Program;
using TaskManager.Application.Domain.Task;
using TaskManager.Application.Messages.Repositories;
using TaskManager.Application.Messages.Serializer;
using TaskManager.DAL;
using ProgramAggregate = TaskManager.Application.Domain.Program.Program;
using TaskManagerAggregate = TaskManager.Application.Domain.TaskManager;

// Exactly one argument, the folder for the task file, is expected; any other count prints the
// usage and exits with code 1.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <folder>");
    return 1;
}

// Made absolute, so the task's FileName built from it below is a full path.
var folder = Path.GetFullPath(args[0]);
var errors = new PrintingAgent<Exception>("error");
var log = new PrintingAgent<LogMessage>("log");
// Each domain event a message's handler forwards is printed with the label event.
var events = new DomainEventHandler(new PrintingAgent<DomainEvent>("event"));
// One event store is shared by the serializer and the task and task manager repositories; the
// serializer is built first because the task repository takes it.
var eventStore = new InMemoryEventStore(errors, log);
var serializer = new TaskSerializer(errors, log, eventStore, new FileSystemService());
var tasks = new TaskRepository(errors, log, eventStore, serializer);
var programs = new ProgramRepository(errors, log);
var taskManagers = new TaskManagerRepository(errors, log, eventStore);

// Returns a finished task so that it fits the callbacks the messages take.
Task Reply(string text)
{
    Console.WriteLine($"reply: {text}");
    return Task.CompletedTask;
}

Console.WriteLine("== programs");
foreach (var name in new[] { "Pump", "Valve" })
{
    // Each iteration's name is its own variable, so each callback names its own program.
    await programs.Send(new CreateProgram(
        new ProgramAggregate(new ProgramSnapshot(new ProgramName(name))),
        events,
        _ => Reply($"program {name} created"),
        () => Reply($"program {name} not created")));
}

// A program's name is its unique id, so the old name picks the program to rename.
await programs.Send(new RenameProgram(new ProgramName("Valve"), new ProgramName("Mixer"), events));
var names = await programs.Ask<FList<ProgramName>>(new LoadAllProgramNames());
await Reply($"program names: {string.Join(", ", names.Select(name => name.Value))}");

Console.WriteLine("== task manager and task");
var componentUId = Guid.NewGuid();
// Each Parameter string becomes an int through Convert.ChangeType, so the priority's Value is 3
// within 0 to 10; the run count "12" takes the int type of its bounding parameter. The task links
// Pump with order 1 and has no link errors.
var task = new TaskSnapshot(
    Guid.NewGuid(),
    componentUId,
    Path.Combine(folder, "Filling" + Constants.TaskFileExtension),
    "Filling",
    new Parameter("0", "10", "3", typeof(int), "5", 1),
    new Parameter("100", "5000", "250", typeof(int), "1000", 2),
    new RunCountParameter(new Parameter("0", "100", "0", typeof(int), "0", 3), "12", true),
    new WatchDog(true, 30, 2),
    4,
    FList<ProgramLink>.Empty.AddFirst(new ProgramLink(new ProgramName("Pump"), 1)),
    FList.Empty);
// The manager gets its own fresh ids, not the task's componentUId, and lists the task's unique id
// among its tasks.
await taskManagers.Send(new CreateTaskManager(
    new TaskManagerAggregate(new TaskManagerSnapshot(Guid.NewGuid(), Guid.NewGuid(), FList<Guid>.Empty.AddFirst(task.UniqueId))),
    events));
await tasks.Send(new CreateTaskAggregate(new TaskAggregate(task), created => Reply($"task {created.UniqueId} created"), events));
var linked = await tasks.Ask<TaskAggregate[]>(new LoadTasksByProgramName(new ProgramName("Pump")));
await Reply($"tasks linked to Pump: {linked.Length}");

Console.WriteLine("== task file");
await serializer.Send(new Serialize(task, saved => Reply($"saved {saved.FileName}")));
await Reply($"files: {string.Join(", ", Directory.GetFiles(folder).Select(Path.GetFileName))}");
// The task's stream in the event store is keyed by its unique id as a string.
await Reply($"snapshots in the task's event stream: {eventStore.Streams[task.UniqueId.ToString()].Count}");
// Opened with the component id the task was made with; the reply is a Result, matched below into a
// success or a failure line.
var opened = await serializer.Ask<Result<TaskSnapshot>>(new Deserialize(task.FileName, componentUId));
await opened.Match(
    async snapshot =>
    {
        await Reply($"opened {snapshot.TaskName}: priority {snapshot.Priority.Value}, period {snapshot.Period.Value}, " +
                    $"run count {snapshot.RunCount.Value}, watchdog {snapshot.WatchDog}, " +
                    $"programs {string.Join(", ", snapshot.LinkedPrograms.Select(link => link.ProgramName.Value))}");
        await Reply($"saved: {await serializer.Ask<bool>(new HasTaskBeenSaved(snapshot))}");
        // A copy that differs only in the priority's value, 9 instead of 3; priority is one of the
        // values of TaskChangeTrackingModel.
        var changed = snapshot with { Priority = new Parameter("0", "10", "9", typeof(int), "5", 1) };
        await Reply($"saved after the priority changed to 9: {await serializer.Ask<bool>(new HasTaskBeenSaved(changed))}");
    },
    ex => Reply($"not opened: {ex.Message}"));

Console.WriteLine("== removal and reset");
await tasks.Send(new RemoveTaskByComponentUId(componentUId, events, removed => Reply($"task {removed.TaskName} removed")));
// The removal message names no file; deleting one is the serializer's separate RemoveFile message,
// which is not sent here.
await Reply($"file still there: {File.Exists(task.FileName)}");
// The handler converts implicitly to an Option holding it; the same reset message goes to each of
// the three repositories.
await programs.Send(new ResetRepository(events));
await taskManagers.Send(new ResetRepository(events));
await tasks.Send(new ResetRepository(events));
await Reply($"event streams left: {string.Join(", ", eventStore.Streams.Keys)}");
return 0;

/// <summary>
/// The application's side of an agent: prints each message it is sent.
/// </summary>
internal sealed class PrintingAgent<T> : IAgent<T>
{
    private readonly string _label;

    public PrintingAgent(string label)
    {
        _label = label;
    }

    public Task Send(T message)
    {
        // An exception is shown by its Message alone; any other message by its ToString, which for
        // a record lists its members.
        Console.WriteLine($"{_label}: {(message is Exception ex ? ex.Message : message)}");
        return Task.CompletedTask;
    }
}
