/*
 * Stores a vision measurement outcome in the flow context under a root variable name. The full
 * VisionMeasurementResult goes under the root itself, and individual values go under suffixed
 * names so later steps can read single fields. Shared fields such as success, message and search
 * region are always written. Line, circle and rotated-rectangle fields are written only for the
 * shapes that are supplied.
 */
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes;

internal static class MeasurementVariableWriter
{
    public static void Write(
        IFlowContext context,
        ResourceValue resultVariable,
        string targetType,
        bool success,
        string message,
        VisionRegion searchRegion,
        VisionLine? line = null,
        VisionCircle? circle = null,
        VisionRotatedRect? rotatedRect = null)
    {
        // With no result variable configured, nothing is written, not even the failure status.
        if (resultVariable.IsEmpty)
            return;

        // Every suffixed name below is built by appending to this resolved root.
        var rootName = context.ResolveVariableName(resultVariable, string.Empty);
        var result = new VisionMeasurementResult
        {
            Success = success,
            TargetType = targetType,
            Message = message,
            SearchRegion = searchRegion,
            Line = line,
            Circle = circle,
            RotatedRect = rotatedRect
        };

        context.SetVariable(rootName, result);
        context.SetVariable(rootName + "_Success", success);
        // "_Success" and "_Found" always hold the same value.
        context.SetVariable(rootName + "_Found", success);
        context.SetVariable(rootName + "_Error", message);
        context.SetVariable(rootName + "_SearchRegion", searchRegion);
        context.SetVariable(rootName + "_Bounds", searchRegion.Bounds);

        if (line.HasValue)
        {
            context.SetVariable(rootName + "_Line", line.Value);
            context.SetVariable(rootName + "_StartX", line.Value.Start.X);
            context.SetVariable(rootName + "_StartY", line.Value.Start.Y);
            context.SetVariable(rootName + "_EndX", line.Value.End.X);
            context.SetVariable(rootName + "_EndY", line.Value.End.Y);
            context.SetVariable(rootName + "_Angle", line.Value.AngleInDegrees);
            context.SetVariable(rootName + "_Length", line.Value.Length);
        }

        // When more than one shape is given, blocks that run later overwrite shared names. Both
        // circle and rotated rectangle write "_CenterX" and "_CenterY", and both line and rotated
        // rectangle write "_Angle".
        if (circle.HasValue)
        {
            context.SetVariable(rootName + "_Circle", circle.Value);
            context.SetVariable(rootName + "_CenterX", circle.Value.Center.X);
            context.SetVariable(rootName + "_CenterY", circle.Value.Center.Y);
            context.SetVariable(rootName + "_Radius", circle.Value.Radius);
        }

        // The rotated-rectangle block runs last, so its center and angle values win whenever they
        // collide with another shape's.
        if (rotatedRect.HasValue)
        {
            context.SetVariable(rootName + "_RotatedRect", rotatedRect.Value);
            context.SetVariable(rootName + "_CenterX", rotatedRect.Value.Center.X);
            context.SetVariable(rootName + "_CenterY", rotatedRect.Value.Center.Y);
            context.SetVariable(rootName + "_Width", rotatedRect.Value.Width);
            context.SetVariable(rootName + "_Height", rotatedRect.Value.Height);
            context.SetVariable(rootName + "_Angle", rotatedRect.Value.AngleInDegrees);
        }
    }
}
