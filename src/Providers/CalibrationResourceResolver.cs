/*
 * Exposes stored vision calibrations as named resources that flows can list and look up by name.
 * Rows and TryResolve both query the calibration store on every call. Resolve and TryResolveObject
 * wrap TryResolve and, on a miss, throw or return null respectively.
 */
using SDM.Core.Resources;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Providers;

[Singleton<IResourceResolver>]
public sealed class CalibrationResourceResolver : IResourceResolver<VisionCalibrationInfo>
{
    private readonly ICalibrationStore _calibrationStore;

    public CalibrationResourceResolver(ICalibrationStore calibrationStore)
    {
        _calibrationStore = calibrationStore ?? throw new ArgumentNullException(nameof(calibrationStore));
    }

    public Type ResourceType => typeof(VisionCalibrationInfo);

    public string ResourceId => "Calibration";

    public IEnumerable<ResourceRow> Rows()
    {
        // Entries whose Id is Guid.Empty are left out, and each row uses the calibration name for
        // both of its first two fields.
        return _calibrationStore.ListCalibrations()
            .Where(calibration => calibration.Id != Guid.Empty)
            .Select(calibration => new ResourceRow(calibration.Name, calibration.Name, "Calibration"));
    }

    public object? TryResolveObject(string path)
    {
        return TryResolve(path, out var value) ? value : null;
    }

    public VisionCalibrationInfo Resolve(string path)
    {
        if (TryResolve(path, out var value))
        {
            return value;
        }

        throw new InvalidOperationException($"视觉标定 '{path}' 不存在。");
    }

    public bool TryResolve(string path, out VisionCalibrationInfo value)
    {
        // Matches by name ignoring case and takes the first hit; unlike Rows, it does not skip
        // Guid.Empty ids. With no match, value is null and the method returns false.
        value = _calibrationStore.ListCalibrations().FirstOrDefault(calibration =>
            string.Equals(calibration.Name, path, StringComparison.OrdinalIgnoreCase))!;
        return value is not null;
    }
}
