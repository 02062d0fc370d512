/*
 * Turns an image from a flow variable into a two-level image using one of four modes, after first
 * bringing it to 8-bit grey. Binary, BinaryInv and Otsu all go through the injected preprocessor's
 * threshold call; Otsu first derives the threshold value from the histogram. Adaptive uses its own
 * local-mean comparison, and BinaryInv inverts the binary result afterwards. The image is stored
 * under the output variable when one is set and is returned on the Out port.
 */
using System;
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
    /// <summary>图像二值化节点</summary>
    [Transient]
    [FlowNode("ImageThreshold", FlowNodeGroup.Image, "图像二值化",
        Icon = "Threshold",
        IconAsset = "ImgMotionFunction.png")]
    public class ImageThresholdNode : FlowNodeBase
    {
        /// <summary>
        /// Needed for grey conversion and fixed thresholding. Because the null check comes first,
        /// even Adaptive mode fails without it.
        /// </summary>
        private readonly IImagePreprocessor _imagePreprocessor;

        /// <summary>输入图像变量名</summary>
        [Param(Label = "输入图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输入", Order = 0, Required = true)]
        public ResourceValue InputImage { get; set; } = ResourceValue.Empty;
 
        /// <summary>输出图像变量名</summary>
        [Param(Label = "输出图像", Kind = ParamKind.Resource, Resource = "Variable", Group = "输出", Order = 1, Required = true)]
        public ResourceValue OutputImage { get; set; } = ResourceValue.Empty;

        /// <summary>阈值类型：Binary, BinaryInv, Otsu, Adaptive</summary>
        [Param(Label = "阈值类型", Kind = ParamKind.Enum, Group = "模式", Order = 2)]
        [ParamOption("Binary", "二值")]
        [ParamOption("BinaryInv", "反向二值")]
        [ParamOption("Otsu", "Otsu 自适应")]
        [ParamOption("Adaptive", "局部自适应")]
        public string ThresholdType { get; set; } = "Binary";

        /// <summary>阈值 (0-255)</summary>
        [Param(Label = "阈值", Group = "阈值", Order = 3)]
        [ParamRange(0, 255, Step = 1)]
        public int ThresholdValue { get; set; } = 128;

        /// <summary>最大值 (0-255)</summary>
        [Param(Label = "最大值", Group = "阈值", Order = 4)]
        [ParamRange(0, 255, Step = 1)]
        public int MaxValue { get; set; } = 255;

        /// <summary>创建图像二值化节点实例</summary>
        public ImageThresholdNode(ILogService logger = null, IImagePreprocessor imagePreprocessor = null) : base(logger)
        {
            Name = "图像二值化";
            _imagePreprocessor = imagePreprocessor;
        }

        /// <summary>
        /// Thresholds the input after converting it to 8-bit grey. Otsu takes the threshold value
        /// from the image's histogram, Adaptive compares each pixel with the mean of its 11x11
        /// neighbourhood, and BinaryInv swaps the two values of the binary result.
        /// </summary>
        public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        {
            Logger?.Debug($"图像二值化: {ThresholdType}, 阈值: {ThresholdValue}");

            if (InputImage.IsEmpty)
                return Task.FromResult(Failure("未指定输入图像变量"));

            var inputImage = context.GetVariable<CapturedImage>(InputImage.Path);
            if (inputImage == null)
                return Task.FromResult(Failure($"输入图像 {InputImage.ResolveNameOrDisplay(context)} 为空或不是图像，检测未执行。"));

            try
            {
                var preprocessor = _imagePreprocessor
                    ?? throw new InvalidOperationException("图像预处理不可用，处理未执行。");
                // Otsu and Adaptive read Data as one byte per pixel, which holds only after this
                // conversion.
                var sourceImage = EnsureGray8(inputImage, preprocessor);

                // Mode names are matched case-sensitively. Any value other than Adaptive or Otsu,
                // including BinaryInv or an unknown string, thresholds at ThresholdValue.
                CapturedImage resultImage = ThresholdType == "Adaptive"
                    ? AdaptiveThreshold(sourceImage, MaxValue)
                    : preprocessor.Threshold(
                        sourceImage,
                        ThresholdType == "Otsu" ? OtsuThreshold(sourceImage.Data) : ThresholdValue,
                        MaxValue);
                if (ThresholdType == "BinaryInv")
                    resultImage.Data = resultImage.Data.Select(value => value == 0 ? (byte)Math.Clamp(MaxValue, 0, 255) : (byte)0).ToArray();

                if (!OutputImage.IsEmpty)
                {
                    ImageNodeVariables.Set(
                        context,
                        OutputImage.ResolveNameOrDisplay(context),
                        resultImage);
                }

                Logger?.Debug("二值化完成");
                return Task.FromResult(Success(resultImage, "Out"));
            }
            catch (Exception ex)
            {
                Logger?.Error($"图像二值化失败: {ex.Message}");
                return Task.FromResult(Failure(ex.Message));
            }
        }

        /// <summary>
        /// Returns the same instance only when format, channel count and bit depth all already
        /// describe 8-bit grey. A mismatch in any one of the three triggers a conversion.
        /// </summary>
        private static CapturedImage EnsureGray8(CapturedImage image, IImagePreprocessor preprocessor)
        {
            return image.PixelFormat == VisionImagePixelFormat.Gray8 &&
                   image.Channels == 1 &&
                   image.BitsPerPixel == 8
                ? image
                : preprocessor.ConvertPixelFormat(image, VisionImagePixelFormat.Gray8);
        }

        /// <summary>The value that best separates the histogram into two classes (Otsu's method); the pixels at or below it form the dark class.</summary>
        private static int OtsuThreshold(byte[] data)
        {
            var histogram = new long[256];
            foreach (var value in data) histogram[value]++;
            // total is the pixel count and sum is the sum of all grey values. The Below values
            // accumulate as t moves up.
            double total = data.Length, sum = 0, sumBelow = 0, countBelow = 0, bestVariance = -1;
            for (var i = 0; i < 256; i++) sum += i * (double)histogram[i];
            var best = 0;
            for (var t = 0; t < 256; t++)
            {
                countBelow += histogram[t];
                sumBelow += t * (double)histogram[t];
                var countAbove = total - countBelow;
                // Splits with an empty class are skipped, so an empty or single-valued image never
                // updates best and yields 0.
                if (countBelow == 0 || countAbove == 0) continue;
                var meanGap = sumBelow / countBelow - (sum - sumBelow) / countAbove;
                // This is the between-class variance without the division by total squared, which
                // does not change which t scores highest.
                var variance = countBelow * countAbove * meanGap * meanGap;
                // The strict comparison keeps the first of equal scores. With half the pixels at
                // 10 and half at 200, every t from 10 to 199 scores the same, and 10 is returned.
                if (variance > bestVariance) { bestVariance = variance; best = t; }
            }
            return best;
        }

        /// <summary>A pixel above the mean of its 11x11 neighbourhood (cut at the image border) becomes maxValue, any other 0.</summary>
        private static CapturedImage AdaptiveThreshold(CapturedImage gray, int maxValue)
        {
            // Radius 5 gives the 11x11 window. Each pixel sums up to 121 neighbours, so the cost
            // is that count times the pixel count.
            const int radius = 5;
            // Pixel (x, y) is read at y * w + x, so each row is taken to be exactly Width bytes
            // with no padding.
            var w = gray.Width; var h = gray.Height;
            var result = VisionNodeImageOps.CloneMetadata(gray);
            result.Data = new byte[gray.Data.Length];
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    long sum = 0; var count = 0;
                    // The window is cut at the border. At corner (0, 0) it covers x and y from 0
                    // to 5, which is 36 pixels, and the mean uses that count.
                    for (var ny = Math.Max(0, y - radius); ny <= Math.Min(h - 1, y + radius); ny++)
                        for (var nx = Math.Max(0, x - radius); nx <= Math.Min(w - 1, x + radius); nx++) { sum += gray.Data[ny * w + nx]; count++; }
                    // Comparing pixel * count with sum tests pixel > sum / count without integer
                    // division. A pixel equal to its mean, as in a flat area, becomes 0.
                    result.Data[y * w + x] = gray.Data[y * w + x] * (long)count > sum ? (byte)Math.Clamp(maxValue, 0, 255) : (byte)0;
                }
            }
            return result;
        }
    }
}
