// Stand-in for the backend's IBarcodeReader, on ZXing.Net.
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using ZXing;

namespace Plugin.Vision.Algorithm.OpenCv;

public sealed class ZXingBarcodeReader : SDM.Vision.Abstractions.IBarcodeReader
{
    private static readonly Dictionary<string, BarcodeFormat[]> Formats = new(StringComparer.OrdinalIgnoreCase)
    {
        ["QR"] = [BarcodeFormat.QR_CODE],
        ["DataMatrix"] = [BarcodeFormat.DATA_MATRIX],
        ["Code128"] = [BarcodeFormat.CODE_128],
        ["Code39"] = [BarcodeFormat.CODE_39],
        ["EAN"] = [BarcodeFormat.EAN_13, BarcodeFormat.EAN_8]
    };

    /// <summary>An empty type list looks for every format.</summary>
    public Task<BarcodeReadResult> DecodeAsync(CapturedImage image, BarcodeReadOptions options, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var gray = ImagePreprocessor.ToGray8(image);
        var reader = new BarcodeReaderGeneric();
        reader.Options.TryHarder = true;
        if (options.BarcodeTypes.Count > 0)
        {
            reader.Options.PossibleFormats = options.BarcodeTypes
                .SelectMany(type => Formats.TryGetValue(type, out var formats) ? formats : [Enum.Parse<BarcodeFormat>(type, ignoreCase: true)])
                .ToList();
        }

        var results = reader.DecodeMultiple(gray.Data, gray.Width, gray.Height, RGBLuminanceSource.BitmapFormat.Gray8) ?? [];
        return Task.FromResult(new BarcodeReadResult
        {
            Barcodes = results.Select(result => new BarcodeResult(result.Text, result.BarcodeFormat.ToString())).ToArray()
        });
    }
}
