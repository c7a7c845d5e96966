/*
 * Stores a task parameter as strings plus its type's full name so it can be written to JSON, and
 * rebuilds the parameter from those strings when a task file is read.
 */
using TaskManager.Application.Domain.Task;

namespace TaskManager.DAL.StoreModels;

internal record ParameterStoreModel
{
    public string TypeName { get; init; }
    public string Value { get; init; }
    public string Min { get; init; }
    public string Max { get; init; }
    public string DefaultValue { get; init; }
    public int ChannelId { get; init; }

    internal static ParameterStoreModel From(Parameter p)
    {
        return new ParameterStoreModel
        {
            TypeName = p.MappedType.FullName!,
            DefaultValue = p.DefaultValue.ToString()!,
            Max = p.Max.ToString()!,
            Min = p.Min.ToString()!,
            Value = p.Value.ToString()!,
            ChannelId = p.ChannelId,
        };
    }

    internal Parameter CreateParameter()
    {
        // Type.GetType with a bare full name resolves only types in the calling assembly or the
        // core library.
        return new Parameter(Min, Max, Value, Type.GetType(TypeName)!, DefaultValue, ChannelId);
    }
}
