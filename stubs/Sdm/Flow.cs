// Stand-in for the host SDK's flow types: SDM.Flow.Abstractions (.Metadata, .Values) and SDM.Flow.Models.
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;

namespace SDM.Flow.Abstractions
{
    public interface IFlowContext
    {
        IReadOnlyDictionary<string, object?> Variables { get; }
        T? GetVariable<T>(string name);
        void SetVariable(string name, object? value);
    }

    public abstract class FlowNodeBase
    {
        protected readonly List<FlowPort> _inputPorts = new();
        protected readonly List<FlowPort> _outputPorts = new();

        protected FlowNodeBase(ILogService? logger)
        {
            Logger = logger;
            InitializePorts();
        }

        public string Name { get; set; } = string.Empty;

        protected ILogService? Logger { get; }

        protected virtual void InitializePorts()
        {
            _inputPorts.Add(new FlowPort("In", typeof(object), true));
            _outputPorts.Add(new FlowPort("Out", typeof(object)));
        }

        public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

        protected FlowNodeResult Success(object? data, string port = "Out") => new(true, port, data, null);

        protected FlowNodeResult Failure(string message) => new(false, null, null, message);
    }
}

namespace SDM.Flow.Abstractions.Values
{
    /// <summary>A parameter that names a resource: a flow variable, a template, a calibration.</summary>
    public sealed class ResourceValue
    {
        public static ResourceValue Empty { get; } = new(string.Empty, string.Empty);

        public ResourceValue(string resourceId, string path)
        {
            ResourceId = resourceId;
            Path = path;
        }

        public string ResourceId { get; }
        public string Path { get; }
        public bool IsEmpty => string.IsNullOrWhiteSpace(Path);

        /// <summary>The value itself, or the ResourceValue held by the flow variable its path names.</summary>
        public object? Resolve(IFlowContext context)
            => !IsEmpty && context.GetVariable<ResourceValue>(Path) is { } held ? held : this;

        public string ResolveVariableName(IFlowContext context, string fallback = "")
            => Resolve(context) is ResourceValue { IsEmpty: false } value ? value.Path : fallback;

        public string ResolveNameOrDisplay(IFlowContext context) => ResolveVariableName(context, ToString());

        public override string ToString() => IsEmpty ? $"({ResourceId})" : $"{ResourceId}:{Path}";
    }

    public static class ResourceValueFlowContextExtensions
    {
        public static string ResolveVariableName(this IFlowContext context, ResourceValue value, string fallback = "")
            => value.ResolveVariableName(context, fallback);

        public static void SetVariable(this IFlowContext context, ResourceValue variable, object? value)
            => context.SetVariable(variable, string.Empty, value);

        public static void SetVariable(this IFlowContext context, ResourceValue variable, string suffix, object? value)
            => context.SetVariable(variable.ResolveVariableName(context) + suffix, value);
    }
}

namespace SDM.Flow.Abstractions.Metadata
{
    public enum FlowNodeGroup
    {
        Input, Output, Display, Image, ImageProcessing, Vision, Camera, Solution, Control, Algorithm,
        Measure, Calibration, Calculation, Shape, Action, Geometry, Other
    }

    public enum ParamKind
    {
        Text, Enum, Option, Select, Choice, Variable, Resource, ResourceRef
    }

    public enum ParamResource
    {
        Variable
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FlowNodeAttribute(string id, FlowNodeGroup group, string displayName) : Attribute
    {
        public string Id { get; } = id;
        public FlowNodeGroup Group { get; } = group;
        public string DisplayName { get; } = displayName;
        public string? Icon { get; set; }
        public string? IconAsset { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParamAttribute : Attribute
    {
        public string? Label { get; set; }
        public ParamKind Kind { get; set; }
        public string? Resource { get; set; }
        public string? Group { get; set; }
        public int Order { get; set; }
        public bool Required { get; set; }
        public string? Description { get; set; }
        public string? OptionsProvider { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ParamOptionAttribute(string value, string label) : Attribute
    {
        public string Value { get; } = value;
        public string Label { get; } = label;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParamRangeAttribute(double min, double max) : Attribute
    {
        public double Min { get; } = min;
        public double Max { get; } = max;
        public double Step { get; set; }
        public string? Unit { get; set; }
    }

    public sealed class ParamOptionsQuery
    {
        public string? NodeId { get; init; }
    }

    public sealed class ParamOptionInfo
    {
        public string Value { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public Dictionary<string, object?> Metadata { get; init; } = new();
    }

    public interface IParamOptionsProvider
    {
        string Name { get; }
        IReadOnlyList<ParamOptionInfo> Provide(ParamOptionsQuery query);
    }
}

namespace SDM.Flow.Models
{
    public sealed class FlowPort(string name, Type dataType, bool isRequired = false)
    {
        public string Name { get; } = name;
        public Type DataType { get; } = dataType;
        public bool IsRequired { get; } = isRequired;
    }

    /// <summary>Outcome of one node run: the port taken and its data, or the failure message.</summary>
    public sealed record FlowNodeResult(bool Success, string? Port, object? Data, string? Message);
}
