/*
 * Converts a program link to a flat record of program name text and order for JSON, and converts
 * it back when a task file is read.
 */
using TaskManager.Application.Domain.Task;
using TaskManager.Application.Domain.Program;

namespace TaskManager.DAL.StoreModels;

internal record ProgramLinkStoreModel
{
    public string ProgramName { get; init; }
    public int Order { get; init; }

    internal static ProgramLinkStoreModel From(ProgramLink p)
    {
        return new ProgramLinkStoreModel
        {
            Order = p.Order,
            ProgramName = p.ProgramName.Value,
        };
    }

    internal ProgramLink CreateProgramLink() { return new ProgramLink(new ProgramName(ProgramName), Order); }
}
