/*
 * A task's settings. A parameter is built from the strings of a task file, each turned into a value
 * of its mapped type in the current culture, so that the value's ToString gives the string back.
 */
using TaskManager.Application.Domain.Program;

namespace TaskManager.Application.Domain.Task;

public sealed record Parameter
{
    public Parameter(string min, string max, string value, Type mappedType, string defaultValue, int channelId)
    {
        MappedType = mappedType;
        Min = ToMappedType(min);
        Max = ToMappedType(max);
        Value = ToMappedType(value);
        DefaultValue = ToMappedType(defaultValue);
        ChannelId = channelId;
    }

    public Type MappedType { get; }

    public object Min { get; }

    public object Max { get; }

    public object Value { get; }

    public object DefaultValue { get; }

    public int ChannelId { get; }

    internal object ToMappedType(string text) => Convert.ChangeType(text, MappedType);
}

/// <summary>
/// The run count and whether it is used, beside the parameter that bounds it; the count is a value
/// of that parameter's mapped type.
/// </summary>
public sealed record RunCountParameter
{
    public RunCountParameter(Parameter parameter, string value, bool isEnabled)
    {
        Parameter = parameter;
        Value = parameter.ToMappedType(value);
        IsEnabled = isEnabled;
    }

    public Parameter Parameter { get; }

    public object Value { get; }

    public bool IsEnabled { get; }
}

public sealed record WatchDog(bool IsEnabled, int Time, int Sensitivity);

/// <param name="Order">The link's place in the order the task runs its programs.</param>
public sealed record ProgramLink(ProgramName ProgramName, int Order);

/// <summary>
/// A link of the task that could not be made; the data layer only carries the list of them.
/// </summary>
public sealed record ProgramLinkError;
