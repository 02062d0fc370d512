using System.Collections;
using Newtonsoft.Json;
using Plugin.FlowNodes.Vision.Example;
using Plugin.FlowNodes.Vision.Services;
using SDM.Flow.Abstractions;
using SDM.Host;
using SDM.Vision.Models;

if (args.Length != 1)
{
    Console.Error.WriteLine("用法: dotnet run --project example -- <flow.json>");
    return 2;
}

var flowPath = Path.GetFullPath(args[0]);
var flow = JsonConvert.DeserializeObject<FlowFile>(File.ReadAllText(flowPath)) ?? new FlowFile();
var baseDirectory = Path.GetDirectoryName(flowPath)!;
// Relative paths in the flow are taken from the flow file's folder.
Directory.SetCurrentDirectory(baseDirectory);

var container = VisionHost.Build(flow, baseDirectory, Console.Out);
var participants = await VisionHost.StartParticipantsAsync(container, Console.Out);
container.Resolve<VisionDisplayService>().FramePublished += (_, frame) => Console.WriteLine($"  [显示] {Format(frame)}");

var context = new FlowContext();
var exitCode = 0;
// Like the host, each step keeps one node for all runs of the flow.
var nodes = new FlowNodeBase?[flow.Steps.Count];
for (var run = 1; run <= flow.Runs && exitCode == 0; run++)
{
    if (flow.Runs > 1) Console.WriteLine($"第 {run} 次运行:");
    for (var i = 0; i < flow.Steps.Count; i++)
    {
        var step = flow.Steps[i];
        try
        {
            var node = nodes[i] ??= VisionHost.CreateNode(container, step);
            var result = await node.ExecuteAsync(context);
            Console.WriteLine(result.Success
                ? $"步骤 {i + 1} {step.Node}: 成功 -> {result.Port}: {Format(result.Data)}"
                : $"步骤 {i + 1} {step.Node}: 失败: {result.Message}");
            if (!result.Success) exitCode = 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"步骤 {i + 1} {step.Node}: 失败: {ex.Message}");
            exitCode = 1;
        }

        if (exitCode != 0) break;
    }
}

foreach (var participant in participants) await participant.StopAsync(CancellationToken.None);

Console.WriteLine("变量:");
foreach (var (name, value) in context.Variables.OrderBy(pair => pair.Key, StringComparer.Ordinal))
    Console.WriteLine($"  {name} = {Format(value)}");
return exitCode;

static string Format(object? value) => value switch
{
    null => "null",
    string text => text,
    CapturedImage image => $"图像 {image.Width}x{image.Height} {image.PixelFormat}",
    byte[] bytes => $"byte[{bytes.Length}]",
    IEnumerable items when value.GetType().IsArray || value is IList => "[" + string.Join(", ", items.Cast<object?>().Select(Format)) + "]",
    _ => JsonConvert.SerializeObject(value, ImageSizeConverter.Settings)
};

/// <summary>Writes an image inside a printed value as its size and pixel format, not its pixels.</summary>
sealed class ImageSizeConverter : JsonConverter<CapturedImage>
{
    public static readonly JsonSerializerSettings Settings = new()
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        Converters = [new ImageSizeConverter(), new Newtonsoft.Json.Converters.StringEnumConverter()]
    };

    public override void WriteJson(JsonWriter writer, CapturedImage? value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());

    public override CapturedImage ReadJson(JsonReader reader, Type objectType, CapturedImage? existingValue, bool hasExistingValue, JsonSerializer serializer)
        => throw new NotSupportedException();
}
