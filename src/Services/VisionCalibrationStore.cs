/*
 * Keeps a catalogue of vision calibrations under the Vision/Calibrations data path. An index file
 * lists every calibration's info, and each calibration owns a directory named by its Id that holds
 * its result JSON and a templates folder. The constructor loads the index into a dictionary. After
 * that, lookups use the dictionary, and each save or delete updates it and rewrites the whole
 * index under one lock. Callers get copies of cached info, and full records with N-point results
 * are read from the per-calibration file on demand.
 */
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Services;

[Singleton<ICalibrationStore>]
public sealed class VisionCalibrationStore : ICalibrationStore
{
    private const string IndexFileName = "index.json";
    private const string CalibrationFileName = "calibration.json";
    private const string TemplateDirectoryName = "templates";

    private readonly IJsonStore _jsonStore;
    private readonly IFileStorageService _fileStorageService;
    private readonly string _rootDirectory;
    private readonly string _indexPath;
    /// <summary>
    /// In-memory index keyed by calibration Id. It is assigned only in the constructor and is
    /// otherwise read or changed only while holding _gate.
    /// </summary>
    private Dictionary<Guid, VisionCalibrationInfo> _calibrations;
    private readonly object _gate = new();

    public VisionCalibrationStore(
        IJsonStore jsonStore,
        IStoragePathService storagePathService,
        IFileStorageService fileStorageService)
    {
        _jsonStore = jsonStore ?? throw new ArgumentNullException(nameof(jsonStore));
        _fileStorageService = fileStorageService ?? throw new ArgumentNullException(nameof(fileStorageService));
        _rootDirectory = storagePathService?.GetDataPath("Vision", "Calibrations")
            ?? throw new ArgumentNullException(nameof(storagePathService));
        _indexPath = Path.Combine(_rootDirectory, IndexFileName);
        _calibrations = LoadIndex();
    }

    public IReadOnlyList<VisionCalibrationInfo> ListCalibrations(string? cameraKey = null)
    {
        lock (_gate)
        {
            // A null, empty or whitespace cameraKey returns every calibration; otherwise keys
            // match ignoring case. Sorting by name ignoring case, with Id breaking ties, keeps
            // equal names in a stable order, and each entry is cloned so callers cannot edit the
            // cache.
            return _calibrations.Values
                .Where(item => string.IsNullOrWhiteSpace(cameraKey)
                    || string.Equals(item.CameraKey, cameraKey, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Id)
                .Select(Clone)
                .ToArray();
        }
    }

    public VisionCalibrationInfo? GetCalibration(Guid calibrationId)
    {
        if (calibrationId == Guid.Empty)
        {
            return null;
        }

        lock (_gate)
        {
            return _calibrations.TryGetValue(calibrationId, out var info)
                ? Clone(info)
                : null;
        }
    }

    public VisionCalibrationRecord? LoadCalibration(Guid calibrationId)
    {
        var info = GetCalibration(calibrationId);
        if (info == null)
        {
            return null;
        }

        // The index entry decides where the result file is. If ReadOrDefault gives null, a record
        // holding only the index info is returned, so null from this method means only that the Id
        // is not catalogued.
        var record = _jsonStore.ReadOrDefault<VisionCalibrationRecord>(info.ResultPath);
        if (record == null)
        {
            return new VisionCalibrationRecord
            {
                Info = info
            };
        }

        record.Info = NormalizeInfo(record.Info);
        return record;
    }

    public NPointCalibrationResult RequireNPointCalibration(Guid calibrationId)
    {
        // A missing calibration and a record without an N-point result fail with different
        // exception types, and a result that is present still has to pass its own Validate.
        var record = LoadCalibration(calibrationId)
            ?? throw new KeyNotFoundException($"视觉标定不存在: {calibrationId}");
        var result = record.NPointResult
            ?? throw new InvalidOperationException($"视觉标定 {record.Info.Name} 不包含 N 点标定结果。");
        result.Validate();
        return result;
    }

    public NPointCalibrationResult RequireNPointCalibration(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // Names match ignoring case and must be unique: if both "Stage" and "stage" exist, the
        // scan throws instead of picking one. Only the Id is taken under the lock, and the record
        // is then loaded through the Id overload.
        Guid? calibrationId = null;
        lock (_gate)
        {
            foreach (var info in _calibrations.Values)
            {
                if (!string.Equals(info.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (calibrationId.HasValue)
                {
                    throw new InvalidOperationException($"视觉标定名称重复: {name}");
                }

                calibrationId = info.Id;
            }
        }

        if (!calibrationId.HasValue)
        {
            throw new KeyNotFoundException($"视觉标定不存在: {name}");
        }

        return RequireNPointCalibration(calibrationId.Value);
    }

    public void SaveCalibration(VisionCalibrationRecord record)
    {
        if (record == null)
        {
            throw new ArgumentNullException(nameof(record));
        }

        // NormalizeInfo works on the caller's own info object, which is later assigned back to
        // record.Info. The caller's record therefore ends up holding the final Id, name,
        // timestamps and paths.
        var info = NormalizeInfo(record.Info);
        if (info.Id == Guid.Empty)
        {
            info.Id = Guid.NewGuid();
        }

        if (string.IsNullOrWhiteSpace(info.Name))
        {
            info.Name = info.Id.ToString("N");
        }

        // CreatedAt comes from the cached entry, not the incoming info, so an update keeps the
        // original creation time. A new Id, or a cached entry with the default date, gets the
        // current local time. The result and template paths are always reset to the standard
        // locations under this Id.
        var existing = GetCalibrationInternal(info.Id);
        var now = DateTime.Now;
        info.CreatedAt = existing is null || existing.CreatedAt == default ? now : existing.CreatedAt;
        info.ModifiedAt = now;
        info.ResultPath = GetCalibrationFilePath(info.Id);
        info.TemplateDirectory = GetTemplateDirectory(info.Id);

        _fileStorageService.EnsureDirectory(GetCalibrationDirectory(info.Id));
        _fileStorageService.EnsureDirectory(info.TemplateDirectory);
        record.Info = info;

        lock (_gate)
        {
            // A clone is cached so that later edits to the caller's record cannot reach the index.
            // The index and then the result file are written inside the lock, so concurrent saves
            // do not interleave their writes.
            _calibrations[info.Id] = Clone(info);
            SaveIndexUnsafe();
            _jsonStore.WriteAtomic(info.ResultPath, record);
        }
    }

    public bool DeleteCalibration(Guid calibrationId)
    {
        if (calibrationId == Guid.Empty)
        {
            return false;
        }

        lock (_gate)
        {
            if (!_calibrations.Remove(calibrationId))
            {
                return false;
            }

            SaveIndexUnsafe();
        }

        // The calibration's directory is removed only after the index no longer lists it, and
        // outside the lock.
        _fileStorageService.SafeDeleteDirectory(GetCalibrationDirectory(calibrationId));
        return true;
    }

    /// <summary>
    /// Runs once from the constructor. If ReadOrDefault gives null, the catalogue starts empty.
    /// Entries with the empty Id are dropped, and when several share an Id the last one in the file
    /// wins: two entries for one Id named "A" then "B" load as "B".
    /// </summary>
    private Dictionary<Guid, VisionCalibrationInfo> LoadIndex()
    {
        _fileStorageService.EnsureDirectory(_rootDirectory);
        var document = _jsonStore.ReadOrDefault<VisionCalibrationIndexDocument>(_indexPath)
            ?? new VisionCalibrationIndexDocument();
        return document.Calibrations
            .Where(item => item.Id != Guid.Empty)
            .GroupBy(item => item.Id)
            .ToDictionary(group => group.Key, group => NormalizeInfo(group.Last()));
    }

    private VisionCalibrationInfo? GetCalibrationInternal(Guid calibrationId)
    {
        lock (_gate)
        {
            return _calibrations.TryGetValue(calibrationId, out var info) ? info : null;
        }
    }

    private void SaveIndexUnsafe()
    {
        var document = new VisionCalibrationIndexDocument
        {
            Calibrations = _calibrations.Values
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(Clone)
                .ToList()
        };
        _jsonStore.WriteAtomic(_indexPath, document);
    }

    /// <summary>
    /// Changes and returns the given info, or a fresh one for null. For a non-empty Id, blank paths
    /// become the standard locations, rooted paths are made full, and relative ones are joined to
    /// the calibration directory, so "calibration.json" becomes &lt;root&gt;/&lt;Id in N
    /// format&gt;/calibration.json. An empty Id leaves the paths as they are.
    /// </summary>
    private VisionCalibrationInfo NormalizeInfo(VisionCalibrationInfo? info)
    {
        info ??= new VisionCalibrationInfo();
        info.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (info.Id != Guid.Empty)
        {
            info.ResultPath = string.IsNullOrWhiteSpace(info.ResultPath)
                ? GetCalibrationFilePath(info.Id)
                : ResolvePath(info.ResultPath, GetCalibrationDirectory(info.Id));
            info.TemplateDirectory = string.IsNullOrWhiteSpace(info.TemplateDirectory)
                ? GetTemplateDirectory(info.Id)
                : ResolvePath(info.TemplateDirectory, GetCalibrationDirectory(info.Id));
        }

        return info;
    }

    private string GetCalibrationDirectory(Guid calibrationId)
    {
        return Path.Combine(_rootDirectory, calibrationId.ToString("N"));
    }

    private string GetCalibrationFilePath(Guid calibrationId)
    {
        return Path.Combine(GetCalibrationDirectory(calibrationId), CalibrationFileName);
    }

    private string GetTemplateDirectory(Guid calibrationId)
    {
        return Path.Combine(GetCalibrationDirectory(calibrationId), TemplateDirectoryName);
    }

    private static string ResolvePath(string path, string baseDirectory)
    {
        return Path.IsPathRooted(path) ? Path.GetFullPath(path) : Path.Combine(baseDirectory, path);
    }

    /// <summary>
    /// Gives the copy its own case-insensitive Metadata dictionary, empty when the source has none,
    /// so editing a copy's Metadata never touches the cache.
    /// </summary>
    private static VisionCalibrationInfo Clone(VisionCalibrationInfo source)
    {
        return new VisionCalibrationInfo
        {
            Id = source.Id,
            Name = source.Name,
            CameraKey = source.CameraKey,
            CalibrationType = source.CalibrationType,
            Description = source.Description,
            ResultPath = source.ResultPath,
            TemplateDirectory = source.TemplateDirectory,
            CreatedAt = source.CreatedAt,
            ModifiedAt = source.ModifiedAt,
            Metadata = new Dictionary<string, string>(
                source.Metadata ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase)
        };
    }

    private sealed class VisionCalibrationIndexDocument
    {
        public List<VisionCalibrationInfo> Calibrations { get; set; } = new();
    }
}
