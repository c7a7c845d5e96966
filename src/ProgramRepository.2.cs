/*
 * Keeps programs in memory as snapshots keyed by program name, and answers messages that create,
 * rename, remove, load and list them or wipe them all. The constructor registers one message type
 * per Handle overload with the base agent. The create, rename, remove and reset handlers change
 * the dictionary first. Then, if the message carries a handler, they report the outcome to it as
 * domain events. The load handler rebuilds a Program from the stored snapshot.
 */
using System.Diagnostics.CodeAnalysis;
using AgentModel;
using AgentModel.Contract;
using FunctionalProgramming;
using TaskManager.Application.Domain;
using TaskManager.Application.Domain.Program;
using TaskManager.Application.Domain.Program.Events;
using TaskManager.Application.Messages.Repositories;

namespace TaskManager.DAL;

[SuppressMessage("ReSharper", "UnusedType.Global")]
internal sealed class
    ProgramRepository : RepositoryAgent<Application.Domain.Program.Program, ProgramName>
{
    /// <summary>
    /// Keyed by the aggregate's UniqueId at creation and by NewName after a rename. Lookups by name
    /// compare each snapshot's Name, so they rely on that Name matching its key.
    /// </summary>
    private readonly Dictionary<ProgramName, ProgramSnapshot> _programs = new();

    public ProgramRepository(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage>? logAgent = null) :
        base(errorHandler, logAgent)
    {
        RegisterHandler<RemoveProgramByName>(Handle);
        RegisterHandler<ResetRepository>(Handle);
        RegisterHandler<RenameProgram>(Handle);
        RegisterAskHandler<LoadProgramByName, Application.Domain.Program.Program?>(Handle);
        RegisterHandler<CreateProgram>(Handle);
        RegisterAskHandler<LoadAllProgramNames, FList<ProgramName>>(Handle);
    }

    private async Task Handle(CreateProgram c)
    {
        // A duplicate id throws before anything is stored or sent.
        if (this._programs.ContainsKey(c.Aggregate.UniqueId))
        {
            throw new InvalidOperationException();
        }

        this._programs.Add(c.Aggregate.UniqueId, c.Aggregate.CreateSnapshot());

        // Recorded events go out before ProgramStored, so a listener sees the changes ahead of the
        // confirmation.
        if (c.Handler is not null)
        {
            await c.Handler.SendAllRecordedEvents(c.Aggregate);
            await c.Handler.Send(new ProgramStored(c.Aggregate.Name));
        }
    }

    private async Task Handle(RenameProgram arg)
    {
        // A missing old name is not an error. The handler, if present, gets ProgramNotFound and
        // the dictionary stays as it was.
        if (false == this._programs.ContainsKey(arg.OldName))
        {
            if (arg.Handler is not null)
            {
                await arg.Handler.Send(new ProgramNotFound(arg.OldName));
            }

            return;
        }

        // A new name that another program already uses throws before anything changes.
        if (arg.NewName != arg.OldName && this._programs.ContainsKey(arg.NewName))
        {
            throw new InvalidOperationException();
        }

        this._programs.Remove(arg.OldName);
        // The renamed entry is a fresh snapshot holding just the new name, so nothing else from
        // the old snapshot carries over.
        this._programs[arg.NewName] = new ProgramSnapshot(arg.NewName);

        if (arg.Handler is not null)
        {
            await arg.Handler.Send(new ProgramRenamed(arg.OldName, arg.NewName));
        }
    }

    private Task Handle(ResetRepository c)
    {
        // The store is cleared whether or not a handler exists. RepositoryReseted is sent only
        // when c.Handler holds a value.
        return Prelude.Some(Unit.Default)
            .Tap(_ => this._programs.Clear())
            .Bind(_ => c.Handler)
            .Tap(async handler =>
                await handler.Send
                (
                    new Application.Domain.Events.RepositoryReseted()
                )
            );
    }

    private Application.Domain.Program.Program? Handle(LoadProgramByName arg)
    {
        // SingleOrDefault scans every snapshot and throws if two share the name. When none
        // matches, the result is null.
        ProgramSnapshot? snapshot = this._programs.Values
            .SingleOrDefault(item => item.Name == arg.ProgramName);

        return snapshot is null
            ? null
            : new Application.Domain.Program.Program(snapshot);
    }

    private async Task Handle(RemoveProgramByName arg)
    {
        // Removing a name that is not stored changes nothing and sends no event.
        ProgramSnapshot? snapshot = this._programs.Values
            .SingleOrDefault(p => p.Name == arg.Name);

        if (snapshot is not null)
        {
            this._programs.Remove(snapshot.Name);

            if (arg.Handler is not null)
            {
                await arg.Handler.Send
                (
                    new ProgramRemoved(snapshot.Name)
                );
            }
        }
    }

    private FList<ProgramName> Handle(LoadAllProgramNames arg)
    {
        // The list follows the dictionary's key enumeration order.
        return
            this
                ._programs.Keys
                .ToFList();
    }
}
