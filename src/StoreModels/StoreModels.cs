/*
 * Records that can be persisted mirror the task domain objects using only strings, ints and bools.
 * Each static From flattens a domain value: bounds and values become strings, and the mapped type
 * becomes its full name. Each Create method rebuilds the domain value by resolving that name with
 * Type.GetType. TaskStoreModel.From builds a TaskSnapshot's parameters and program links with
 * these converters and copies the watchdog fields into flat properties.
 */
using FunctionalProgramming;
using System;
using System.Linq;
using System.Threading.Tasks;
using TaskManager.Application.Domain;
using TaskManager.Application.Domain.Task;
using Parameter = TaskManager.Application.Domain.Task.Parameter;

namespace TaskManager.DAL.StoreModels
{
    /// <summary>
    /// Keeps Min, Max, Value and DefaultValue as strings, so parameters of any mapped type share
    /// one stored shape.
    /// </summary>
    internal record ParameterStoreModel
    {
        public string TypeName { get; init; }
        public string Value { get; init; }
        public string Min { get; init; }
        public string Max { get; init; }
        public string DefaultValue { get; init; }
        public int ChannelId { get; init; }
        internal static ParameterStoreModel From(Parameter p) => new ParameterStoreModel()
        {
            TypeName = p.MappedType.FullName!,
            DefaultValue = p.DefaultValue.ToString()!,
            Max = p.Max.ToString(),
            Min = p.Min.ToString(),
            Value = p.Value.ToString()!,
            ChannelId = p.ChannelId
        };
        /// <summary>
        /// Type.GetType finds a namespace-qualified name only in the calling assembly or the core
        /// library, and returns null when it finds nothing.
        /// </summary>
        internal Parameter CreateParameter() => new(Min, Max, Value, Type.GetType(TypeName)!, DefaultValue, ChannelId);
    }
    /// <summary>
    /// RunCountValue holds the run count's own value, which is separate from the Value of the
    /// wrapped parameter.
    /// </summary>
    internal record RunCountParameterStoreModel : ParameterStoreModel
    {
        public bool IsEnabled { get; init; }
        public string RunCountValue { get; init; }
        internal static RunCountParameterStoreModel From(RunCountParameter p) => new RunCountParameterStoreModel()
        {
            IsEnabled = p.IsEnabled,
            RunCountValue = p.Value.ToString()!,
            TypeName = p.Parameter.MappedType.FullName!,
            DefaultValue = p.Parameter.DefaultValue.ToString()!,
            Max = p.Parameter.Max.ToString(),
            Min = p.Parameter.Min.ToString(),
            Value = p.Parameter.Value.ToString()!,
            ChannelId = p.Parameter.ChannelId
        };
        internal RunCountParameter CreateRunCountParameter() =>
            new(new Parameter(Min, Max, Value, Type.GetType(TypeName)!, DefaultValue, ChannelId),
                RunCountValue,
                IsEnabled);
        /// <summary>
        /// Any instance whose initializer omits RunCountValue, From excepted, rebuilds with a run
        /// count of "0".
        /// </summary>
        public RunCountParameterStoreModel() : base()
        {
            RunCountValue = "0";
        }
    }
    internal record ProgramLinkStoreModel
    {
        public string ProgramName { get; init; }
        public int Order { get; init; }
        /// <summary>
        /// Stores the program name's underlying Value, because ProgramName is a domain wrapper.
        /// </summary>
        internal static ProgramLinkStoreModel From(ProgramLink p) => new ProgramLinkStoreModel()
        {
            Order = p.Order,
            ProgramName = p.ProgramName.Value
        };
        internal ProgramLink CreateProgramLink() =>
            new ProgramLink(new Application.Domain.Program.ProgramName(ProgramName), Order);
    }
    internal record TaskStoreModel
    {
        public ParameterStoreModel Period { get; init; }
        public ParameterStoreModel Priority { get; init; }
        public RunCountParameterStoreModel RunCount { get; init; }
        public bool IsTimerOn { get; init; }
        public int Time { get; init; }
        public int Sensitivity { get; init; }
        public int ProgramLimit { get; init; }
        /// <summary>
        /// From sorts the links by ascending Order, so links given with orders 3, 1, 2 are stored
        /// as 1, 2, 3.
        /// </summary>
        public FList<ProgramLinkStoreModel> ProgramLinks { get; init; }
        /// <summary>
        /// The watchdog has no record of its own, so IsEnabled, Time and Sensitivity are stored as
        /// flat fields.
        /// </summary>
        internal static TaskStoreModel From(TaskSnapshot snapshot) => new()
        {
            Period = ParameterStoreModel.From(snapshot.Period),
            Priority = ParameterStoreModel.From(snapshot.Priority),
            RunCount = RunCountParameterStoreModel.From(snapshot.RunCount),
            IsTimerOn = snapshot.WatchDog.IsEnabled,
            Time = snapshot.WatchDog.Time,
            Sensitivity = snapshot.WatchDog.Sensitivity,
            ProgramLimit = snapshot.ProgramLimit,
            ProgramLinks = snapshot.LinkedPrograms
            .Select(ProgramLinkStoreModel.From)
            .OrderBy(l => l.Order)
            .ToFList()
        };
    }
}
