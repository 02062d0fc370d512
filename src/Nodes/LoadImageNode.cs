/*
 * Loads an image file through the injected image codec. It loads either one fixed file or, in
 * Directory mode, the next file of a folder on each run. ${name} placeholders in ImagePath are
 * first filled from the flow's variables; the resolved path is then checked and decoded. The image
 * is stored under the result variable when one is set and is returned on the Out port. The
 * directory cursor lives in the node instance, so repeated executions of the same instance walk
 * the folder and wrap around.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Abstractions.Values;
using SDM.Flow.Models;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes
{
    /// <summary>Load Image - Flow node for loading local image files.</summary>
    [Transient]
    [FlowNode("LoadImage", FlowNodeGroup.Input, "Load Image",
        Icon = "Image",
        IconAsset = "ImgInput.png")]
    public class LoadImageNode : FlowNodeBase
    {
        private readonly IImageCodec _imageCodec;
        /// <summary>
        /// Index of the next file to return in Directory mode. Modulo keeps it within the file
        /// count, and ResetIndex sets it back to 0.
        /// </summary>
        private int _directoryIndex;

        /// <summary>Image path. Supports flow variable placeholders like ${varName}.</summary>
        [Param(Label = "Image Path", Group = "Input", Order = 0, Required = true)]
        public string ImagePath { get; set; } = string.Empty;

        /// <summary>Load mode: File or Directory.</summary>
        [Param(Label = "Load Mode", Kind = ParamKind.Enum, Group = "Input", Order = 1)]
        [ParamOption("File", "Single file")]
        [ParamOption("Directory", "Directory polling")]
        public string LoadMode { get; set; } = "File";

        /// <summary>Directory search patterns, separated by ';'.</summary>
        [Param(Label = "Search Pattern", Group = "Input", Order = 2, Description = "Directory mode supports multiple patterns separated by ';'.")]
        public string SearchPattern { get; set; } = "*.bmp;*.jpg;*.jpeg;*.png;*.tif;*.tiff";

        /// <summary>Reset polling cursor before this execution.</summary>
        [Param(Label = "Reset Index", Group = "Input", Order = 3)]
        public bool ResetIndex { get; set; }

        /// <summary>Output variable name (loaded CapturedImage).</summary>
        [Param(Label = "Result Variable", Kind = ParamKind.Resource, Resource = "Variable", Group = "Output", Order = 4)]
        public ResourceValue ResultVariable { get; set; } = ResourceValue.Empty;

        public LoadImageNode(ILogService logger = null, IImageCodec imageCodec = null) : base(logger)
        {
            Name = "Load Image";
            _imageCodec = imageCodec;
        }

        public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            string path = ResolveVariables(ImagePath, context);
            Logger?.Debug($"Load image: {path}");

            // An empty resolved path fails before the try block. This also covers a path made only
            // of placeholders whose values were empty or null.
            if (string.IsNullOrEmpty(path))
                return Failure("图像路径为空，未加载图像。");

            try
            {
                var imagePath = ResolveImagePath(path);
                var codec = _imageCodec
                    ?? throw new InvalidOperationException("图像编解码不可用，无法加载图像。");
                var image = await codec.LoadAsync(imagePath, ct);

                if (!ResultVariable.IsEmpty)
                {
                    ImageNodeVariables.Set(
                        context,
                        ResultVariable.ResolveVariableName(context),
                        image);
                }

                Logger?.Debug($"Image loaded: {image.Width}x{image.Height}, {image.Data.Length} bytes");
                return Success(image, "Out");
            }
            catch (Exception ex)
            {
                Logger?.Error($"Load image failed: {ex.Message}");
                return Failure(ex.Message);
            }
        }

        private string ResolveImagePath(string path)
        {
            // Any mode other than Directory, compared case-insensitively, is treated as a single
            // file.
            if (!string.Equals(LoadMode, "Directory", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException($"未找到图像文件：{path}", path);
                return path;
            }

            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException($"未找到图像目录：{path}");

            if (ResetIndex)
            {
                // ResetIndex is cleared once it takes effect, so setting the flag restarts the
                // walk once instead of pinning every run to the first file.
                _directoryIndex = 0;
                ResetIndex = false;
            }

            IReadOnlyList<string> files = EnumerateImageFiles(path);
            if (files.Count == 0)
                throw new FileNotFoundException($"目录中没有图像文件：{path}");

            // Applying modulo on read keeps the index valid if the folder shrank since the last
            // run, so index 2 with only 2 files selects files[0]. With 3 files, runs return files
            // 0, 1, 2 and then 0 again.
            var selected = files[_directoryIndex % files.Count];
            _directoryIndex = (_directoryIndex + 1) % files.Count;
            return selected;
        }

        private IReadOnlyList<string> EnumerateImageFiles(string directory)
        {
            // Blank or whitespace-only segments are dropped, and if none remain, *.* matches every
            // file.
            IEnumerable<string> patterns = SearchPattern
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .DefaultIfEmpty("*.*");

            return patterns
                .SelectMany(pattern => Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static string ResolveVariables(string text, IFlowContext context)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Each ${key} is replaced by the value's ToString, with null becoming an empty string.
            // Placeholders without a matching variable stay in the text unchanged.
            foreach (var kv in context.Variables)
                text = text.Replace($"${{{kv.Key}}}", kv.Value?.ToString() ?? "");
            return text;
        }
    }
}
