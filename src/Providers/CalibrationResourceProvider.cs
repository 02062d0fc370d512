/*
 * Exposes vision calibrations from an ICalibrationStore to the resource system as
 * VisionCalibration references, and is registered as a singleton IResourceProvider. Each method
 * checks Handles first, so a reference of another kind gets an empty list, its own ToString text,
 * or false from Exists. Handled references are looked up in the store on every call, with nothing
 * cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SDM.Core.Resources;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;

namespace Plugin.FlowNodes.Vision.Providers;

[Singleton<IResourceProvider>]
public sealed class CalibrationResourceProvider : IResourceProvider
{
    private readonly ICalibrationStore _calibrationStore;

    public CalibrationResourceProvider(ICalibrationStore calibrationStore)
    {
        _calibrationStore = calibrationStore ?? throw new ArgumentNullException(nameof(calibrationStore));
    }

    public bool Handles(ResourceKind kind)
        => kind == ResourceKind.VisionCalibration;

    public IReadOnlyList<ResourceRef> List(ResourceKind kind, ResourceScope? scope)
    {
        if (!Handles(kind))
        {
            return [];
        }

        return _calibrationStore.ListCalibrations()
            .Select(calibration => new ResourceRef(ResourceKind.VisionCalibration, calibration.Id))
            .ToArray();
    }

    public string GetDisplayName(in ResourceRef r)
    {
        if (!Handles(r.Kind))
        {
            return r.ToString();
        }

        var calibration = _calibrationStore.GetCalibration(r.Id);
        // If the calibration is missing or its name is blank, the reference's own text is returned
        // instead.
        if (calibration is null || string.IsNullOrWhiteSpace(calibration.Name))
        {
            return r.ToString();
        }

        // A camera key is put before the name with a dot, e.g. key cam1 and name Align give
        // cam1.Align; a blank key leaves the name alone.
        return string.IsNullOrWhiteSpace(calibration.CameraKey)
            ? calibration.Name
            : $"{calibration.CameraKey}.{calibration.Name}";
    }

    public bool Exists(in ResourceRef r)
        => Handles(r.Kind) && _calibrationStore.GetCalibration(r.Id) is not null;

    string IResourceProvider.GetDisplayName(in ResourceRef r) => GetDisplayName(r);

    bool IResourceProvider.Exists(in ResourceRef r) => Exists(r);
}
