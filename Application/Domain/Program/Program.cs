namespace TaskManager.Application.Domain.Program;

public sealed record ProgramName(string Value);

public sealed record ProgramSnapshot(ProgramName Name);

/// <summary>
/// A program is known by its name, which is also its unique id.
/// </summary>
public sealed class Program : AggregateRoot
{
    public Program(ProgramSnapshot snapshot)
    {
        Name = snapshot.Name;
    }

    public ProgramName Name { get; }

    public ProgramName UniqueId => Name;

    public ProgramSnapshot CreateSnapshot() => new(Name);
}
