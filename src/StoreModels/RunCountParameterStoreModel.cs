/*
 * Stores a run-count parameter as the base parameter fields plus its enabled flag and current
 * count, and rebuilds it on load.
 */
using TaskManager.Application.Domain.Task;

namespace TaskManager.DAL.StoreModels;

internal record RunCountParameterStoreModel :ParameterStoreModel
{
    public bool IsEnabled { get; init; }
    /// <summary>
    /// A task file without this property reads as "0", because the initializer keeps its value when
    /// the JSON omits it.
    /// </summary>
    public string RunCountValue { get; init; } = "0";

    internal static RunCountParameterStoreModel From(RunCountParameter p)
    {
        return new RunCountParameterStoreModel
        {
            IsEnabled = p.IsEnabled,
            RunCountValue = p.Value.ToString()!,
            TypeName = p.Parameter.MappedType.FullName!,
            DefaultValue = p.Parameter.DefaultValue.ToString()!,
            Max = p.Parameter.Max.ToString()!,
            Min = p.Parameter.Min.ToString()!,
            Value = p.Parameter.Value.ToString()!,
            ChannelId = p.Parameter.ChannelId,
        };
    }

    internal RunCountParameter CreateRunCountParameter()
    {
        return new RunCountParameter(
            new Parameter(Min, Max, Value, Type.GetType(TypeName)!, DefaultValue, ChannelId),
            RunCountValue,
            IsEnabled);
    }
}
