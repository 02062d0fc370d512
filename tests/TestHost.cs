/*
 * Sets up a vision test fixture: a fresh temporary folder and a flow file listing plugins and
 * cameras, from which VisionHost.Build makes the service container, plus one flow context for
 * variables. Tests resolve services from the container, store images in the context with Put, and
 * dispose the host to remove the folder.
 */
using Plugin.FlowNodes.Vision.Example;
using Prism.Ioc;
using SDM.Flow.Abstractions.Values;
using SDM.Host;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Tests;

/// <summary>The container the example builds, over a fresh data folder, and one flow context.</summary>
internal sealed class TestHost : IDisposable
{
    public const string Backend = "Plugin.Vision.Algorithm.OpenCv";

    public TestHost(string[]? plugins = null, Dictionary<string, string>? cameras = null)
    {
        Folder = Directory.CreateTempSubdirectory("vision-tests-").FullName;
        // With no plugins given, only Backend is loaded; with no cameras given, the map is empty.
        Flow = new FlowFile { Plugins = [.. plugins ?? [Backend]], Cameras = cameras ?? [] };
        Container = VisionHost.Build(Flow, Folder, TextWriter.Null);
    }

    public string Folder { get; }
    public FlowFile Flow { get; }
    public ServiceCollectionContainer Container { get; }
    public FlowContext Context { get; } = new();

    public T Resolve<T>() => Container.Resolve<T>();

    public string PathOf(string name) => Path.Combine(Folder, name);

    public static ResourceValue Var(string name) => new("Variable", name);

    /// <summary>A Gray8 image whose pixel (x, y) is given by the function.</summary>
    public static CapturedImage Gray(int width, int height, Func<int, int, int> pixel)
    {
        // One byte per pixel in row-major order, so pixel (x, y) sits at index y * width + x.
        var data = new byte[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                data[y * width + x] = (byte)Math.Clamp(pixel(x, y), 0, 255);
        return new CapturedImage { Width = width, Height = height, Channels = 1, BitsPerPixel = 8, PixelFormat = VisionImagePixelFormat.Gray8, Data = data };
    }

    public CapturedImage Put(string name, CapturedImage image)
    {
        Context.SetVariable(name, image);
        // Returning the image lets a test store it and keep a reference in one expression.
        return image;
    }

    public void Dispose()
    {
        // An IOException during cleanup is swallowed, so a locked file does not fail the test.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
