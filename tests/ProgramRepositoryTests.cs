/*
 * Exercises the program repository through `_layer.Programs`, sending commands with Send and
 * queries with Ask. Each test checks up to three outputs: the events collected in `_layer.Events`,
 * the callback labels recorded in `_replies`, and the sorted name list from LoadAllProgramNames. A
 * new Layer is built for each test instance and disposed afterwards, so no state carries between
 * tests. Tests that care only about one command clear the events, and sometimes the replies, after
 * setup, so the assertions see only what that command produced.
 */
using FunctionalProgramming;
using TaskManager.Application.Domain.Events;
using TaskManager.Application.Domain.Program;
using TaskManager.Application.Domain.Program.Events;
using TaskManager.Application.Messages.Repositories;

namespace TaskManager.DAL.Tests;

public sealed class ProgramRepositoryTests : IDisposable
{
    private readonly Layer _layer = new();
    /// <summary>
    /// Holds, in call order, the labels passed to Reply by the create and remove callbacks, so a
    /// test can tell which callback fired and how often.
    /// </summary>
    private readonly List<string> _replies = new();

    public void Dispose() => _layer.Dispose();

    private static ProgramName Name(string name) => new(name);

    /// <summary>
    /// Each create records "success" or "failure" through its callbacks, so a second create of an
    /// existing name appends "failure" after the first "success".
    /// </summary>
    private Task Create(Program program) => _layer.Programs.Send(new CreateProgram(program, _layer.Handler,
        _ => Reply("success"), () => Reply("failure")));

    private Task Reply(string reply)
    {
        _replies.Add(reply);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sorted so assertions don't depend on repository order: creating Valve then Pump still yields
    /// ["Pump", "Valve"].
    /// </summary>
    private async Task<string[]> Names() =>
        (await _layer.Programs.Ask<FList<ProgramName>>(new LoadAllProgramNames())).Select(n => n.Value).Order().ToArray();

    [Fact]
    public async Task StoreSendsTheRecordedEventsThenProgramStored()
    {
        var program = new Program(new ProgramSnapshot(Name("Pump")));
        program.RecordEvent(new Recorded("made"));

        await Create(program);

        // The recorded event comes first and ProgramStored last, so recorded events are published
        // ahead of the store notice.
        Assert.Equal([new Recorded("made"), new ProgramStored(Name("Pump"))], _layer.Events.Messages);
        Assert.Equal(["success"], _replies);
        Assert.Equal(["Pump"], await Names());
    }

    [Fact]
    public async Task LookUpFindsAStoredProgramByNameAndListsAllNames()
    {
        await Create(new Program(new ProgramSnapshot(Name("Pump"))));
        await Create(new Program(new ProgramSnapshot(Name("Valve"))));

        var found = await _layer.Programs.Ask<Program?>(new LoadProgramByName(Name("Valve")));
        var missing = await _layer.Programs.Ask<Program?>(new LoadProgramByName(Name("Mixer")));

        Assert.Equal(Name("Valve"), found?.Name);
        Assert.Null(missing);
        Assert.Equal(["Pump", "Valve"], await Names());
    }

    [Fact]
    public async Task RenameMovesTheProgramToTheNewName()
    {
        await Create(new Program(new ProgramSnapshot(Name("Valve"))));
        await Create(new Program(new ProgramSnapshot(Name("Pump"))));
        // Cleared so the assertions below see only the rename's own event.
        _layer.Events.Messages.Clear();

        await _layer.Programs.Send(new RenameProgram(Name("Valve"), Name("Mixer"), _layer.Handler));

        Assert.Equal([new ProgramRenamed(Name("Valve"), Name("Mixer"))], _layer.Events.Messages);
        Assert.Equal(["Mixer", "Pump"], await Names());
        // After the move, the old name no longer resolves.
        Assert.Null(await _layer.Programs.Ask<Program?>(new LoadProgramByName(Name("Valve"))));

        // A name that another program uses is refused, and both programs are kept.
        await _layer.Programs.Send(new RenameProgram(Name("Mixer"), Name("Pump"), _layer.Handler));

        // The clash reaches the error handler as one InvalidOperationException, and the event list
        // still holds only the earlier ProgramRenamed.
        Assert.IsType<InvalidOperationException>(Assert.Single(_layer.Errors.Messages));
        Assert.Single(_layer.Events.Messages);
        Assert.Equal(["Mixer", "Pump"], await Names());
    }

    [Fact]
    public async Task RenameOfAnUnknownProgramOnlyReportsProgramNotFound()
    {
        await Create(new Program(new ProgramSnapshot(Name("Pump"))));
        _layer.Events.Messages.Clear();

        await _layer.Programs.Send(new RenameProgram(Name("Valve"), Name("Mixer"), _layer.Handler));
        // Repeating the rename with a null handler adds no second ProgramNotFound, so the one
        // event comes from the call that had a handler.
        await _layer.Programs.Send(new RenameProgram(Name("Valve"), Name("Mixer"), null));

        Assert.Equal([new ProgramNotFound(Name("Valve"))], _layer.Events.Messages);
        Assert.Equal(["Pump"], await Names());
    }

    [Fact]
    public async Task RemoveDropsTheProgramAndReportsIt()
    {
        await Create(new Program(new ProgramSnapshot(Name("Pump"))));
        _layer.Events.Messages.Clear();
        _replies.Clear();

        await _layer.Programs.Send(new RemoveProgramByName(Name("Pump"), _layer.Handler, _ => Reply("removed")));

        Assert.Equal([new ProgramRemoved(Name("Pump"))], _layer.Events.Messages);
        Assert.Equal(["removed"], _replies);
        Assert.Empty(await Names());
    }

    [Fact]
    public async Task RemoveOfAnUnknownProgramSendsNothingAndStillSucceeds()
    {
        // Nothing was stored, yet the removal callback still fires and no ProgramRemoved is
        // published.
        await _layer.Programs.Send(new RemoveProgramByName(Name("Pump"), _layer.Handler, _ => Reply("removed")));

        Assert.Empty(_layer.Events.Messages);
        Assert.Equal(["removed"], _replies);
    }

    [Fact]
    public async Task ResetEmptiesTheStore()
    {
        await Create(new Program(new ProgramSnapshot(Name("Pump"))));
        _layer.Events.Messages.Clear();

        await _layer.Programs.Send(new ResetRepository(_layer.Handler));

        Assert.Equal([new RepositoryReseted()], _layer.Events.Messages);
        Assert.Empty(await Names());
    }

    [Fact]
    public async Task ADuplicateProgramGoesToTheErrorHandlerAndOnFailure()
    {
        await Create(new Program(new ProgramSnapshot(Name("Pump"))));
        _layer.Events.Messages.Clear();

        // Same name again: an ArgumentException goes to the error handler, the failure callback
        // runs, no events appear and the first program stays.
        await Create(new Program(new ProgramSnapshot(Name("Pump"))));

        Assert.IsType<ArgumentException>(Assert.Single(_layer.Errors.Messages));
        Assert.Equal(["success", "failure"], _replies);
        Assert.Empty(_layer.Events.Messages);
        Assert.Equal(["Pump"], await Names());
    }
}
