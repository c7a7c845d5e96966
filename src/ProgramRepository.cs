/*
 * Keeps program snapshots in a dictionary and answers the agent messages registered in the
 * constructor. Create, rename, remove and reset change the dictionary. When the message carries a
 * handler, each of them then sends domain events to it. Load by name rebuilds a Program from its
 * snapshot, and load-all returns the dictionary keys. The dictionary is the only state the
 * handlers share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using FunctionalProgramming;
using TaskManager.Application.Domain;
using TaskManager.Application.Domain.Events;
using TaskManager.Application.Domain.Program;
using TaskManager.Application.Domain.Program.Events;
using TaskManager.Application.Messages.Repositories;
using static FunctionalProgramming.Prelude;

namespace TaskManager.DAL;

internal sealed class ProgramRepository : RepositoryAgent<Program, ProgramName>
{
    private readonly IAgent<Exception> _errorHandler;
    /// <summary>
    /// Create keys each entry by the aggregate's UniqueId and rename keys it by the new name, while
    /// the load and remove lookups search the snapshots' Name.
    /// </summary>
    private readonly Dictionary<ProgramName, ProgramSnapshot> _programs = new();

    public ProgramRepository(IAgent<Exception> errorHandler, IAgent<LogMessage>? logAgent = null) : base(
        errorHandler,
        logAgent)
    {
        _errorHandler = errorHandler;

        RegisterHandler<RemoveProgramByName>(Handle);
        RegisterHandler<ResetRepository>(Handle);
        RegisterHandler<RenameProgram>(Handle);

        RegisterAskHandler<LoadProgramByName, Program?>(Handle);
        RegisterHandler<CreateProgram>(Handle);

        RegisterAskHandler<LoadAllProgramNames, FList<ProgramName>>(Handle);
    }

    private Task Handle(CreateProgram c)
    {
        // Dictionary.Add throws on a duplicate key. TryCatch turns that into a failure, so no
        // events are sent and the exception goes to the error handler before OnFailure runs. On
        // success the recorded events go out before ProgramStored.
        return TryCatch(() => { _programs.Add(c.Aggregate.UniqueId, c.Aggregate.CreateSnapshot()); })
            .Tap(_ =>
                c.Handler.AsOption().Tap(handler => handler.SendAllRecordedEvents(c.Aggregate)).Tap(handler =>
                    handler.Send(new ProgramStored(c.Aggregate.Name))))
            .Match(
                c.OnSuccess,
                ex => _errorHandler.Send(ex).Then(c.OnFailure));
    }

    private async Task Handle(RenameProgram arg)
    {
        if (_programs.ContainsKey(arg.OldName) == false && arg.Handler is not null)
        {
            await arg.Handler.Send(new ProgramNotFound(arg.OldName));
        }
        
        // An unknown old name leaves the store unchanged and only reports ProgramNotFound.
        if (_programs.ContainsKey(arg.OldName) == false) return;

        // A new name that another program already uses throws before anything changes, so that
        // program is kept.
        if (arg.NewName != arg.OldName && _programs.ContainsKey(arg.NewName))
            throw new InvalidOperationException();

        _programs.Remove(arg.OldName);
        // The new entry is a fresh snapshot built from the name alone.
        _programs[arg.NewName] = new ProgramSnapshot(arg.NewName);
        if (arg.Handler is not null)
        {
            await arg.Handler.Send(new ProgramRenamed(arg.OldName, arg.NewName));
        }
    }


    private Task Handle(ResetRepository c)
    {
        // Some(Unit) starts an option chain so the clear always runs. Bind then switches to the
        // optional handler, so RepositoryReseted is sent only when a handler is given.
        return Some(Unit.Default)
            .Tap(_ => _programs.Clear())
            .Bind(_ => c.Handler)
            .Tap(handler => handler.Send(new RepositoryReseted()));
    }

    private Program? Handle(LoadProgramByName arg)
    {
        // SingleOrDefault gives null when no snapshot has the name and throws when more than one
        // does.
        var dataModel = _programs.Values.SingleOrDefault(item => item.Name == arg.ProgramName);

        if (dataModel is null)
        {
            return null;
        }

        return new Program(dataModel);
    }

    private Task Handle(RemoveProgramByName c)
    {
        // With no match the option is empty, so nothing is removed or sent, yet OnSuccess still
        // runs.
        return _programs.Values.SingleOrDefault(p => p.Name == c.Name)
            .AsOption()
            .Tap(snapshot => _programs.Remove(snapshot.Name))
            .Tap(snapshot =>
                c.Handler.AsOption().Tap(handler => handler.Send(new ProgramRemoved(snapshot.Name))))
            .Then(() => c.OnSuccess(Unit.Default));
    }

    private FList<ProgramName> Handle(LoadAllProgramNames arg)
    {
        return _programs.Keys.ToFList();
    }
}
