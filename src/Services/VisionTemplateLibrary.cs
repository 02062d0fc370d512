/*
 * Manages a library of template images under the Vision/Templates data path. An index file lists
 * all templates, and each template Id has a directory holding its image copy and a template.json
 * with its info. The constructor loads the index into a dictionary, and later calls read and
 * change it under one lock, rewriting the whole index on each save or delete. Importing copies an
 * external image into a new template directory and saves its info. Matching finds a template by
 * unique name, loads its image, builds a matcher model from it and searches the given image.
 */
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Services;

[Singleton<ITemplateLibrary>]
[Singleton]
public sealed class VisionTemplateLibrary : ITemplateLibrary
{
    private const string IndexFileName = "index.json";
    private const string TemplateInfoFileName = "template.json";

    private readonly IJsonStore _jsonStore;
    private readonly IFileStorageService _fileStorageService;
    private readonly IImageCodec _imageCodec;
    private readonly ITemplateMatcher _templateMatcher;
    private readonly string _rootDirectory;
    private readonly string _indexPath;
    /// <summary>
    /// In-memory index keyed by template Id. It is assigned only in the constructor and is
    /// otherwise touched only under _gate, and its entries are handed out only as clones.
    /// </summary>
    private Dictionary<Guid, VisionTemplateInfo> _templates;
    private readonly object _gate = new();

    public VisionTemplateLibrary(
        IJsonStore jsonStore,
        IStoragePathService storagePathService,
        IFileStorageService fileStorageService,
        IImageCodec imageCodec,
        ITemplateMatcher templateMatcher)
    {
        _jsonStore = jsonStore ?? throw new ArgumentNullException(nameof(jsonStore));
        _fileStorageService = fileStorageService ?? throw new ArgumentNullException(nameof(fileStorageService));
        _imageCodec = imageCodec ?? throw new ArgumentNullException(nameof(imageCodec));
        _templateMatcher = templateMatcher ?? throw new ArgumentNullException(nameof(templateMatcher));
        _rootDirectory = storagePathService?.GetDataPath("Vision", "Templates")
            ?? throw new ArgumentNullException(nameof(storagePathService));
        _indexPath = Path.Combine(_rootDirectory, IndexFileName);
        _templates = LoadIndex();
    }

    public IReadOnlyList<VisionTemplateInfo> ListTemplates()
    {
        lock (_gate)
        {
            // Sorted by name ignoring case, with Id breaking ties; each entry is cloned so callers
            // cannot edit the cache.
            return _templates.Values
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Id)
                .Select(Clone)
                .ToArray();
        }
    }

    public VisionTemplateInfo? GetTemplate(Guid templateId)
    {
        if (templateId == Guid.Empty)
        {
            return null;
        }

        lock (_gate)
        {
            return _templates.TryGetValue(templateId, out var template)
                ? Clone(template)
                : null;
        }
    }

    public async Task<MultiMatchResult> MatchAsync(
        string templateName,
        CapturedImage searchImage,
        TemplateCreateOptions createOptions,
        TemplateMatchOptions matchOptions,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(templateName);
        ArgumentNullException.ThrowIfNull(searchImage);
        ArgumentNullException.ThrowIfNull(createOptions);
        ArgumentNullException.ThrowIfNull(matchOptions);
        cancellationToken.ThrowIfCancellationRequested();

        VisionTemplateInfo? template = null;
        lock (_gate)
        {
            // Names match ignoring case and must be unique: "Mark" beside "mark" throws rather
            // than picking one. The match is cloned inside the lock, so the file and matcher work
            // below runs on a stable copy without holding _gate.
            foreach (var candidate in _templates.Values)
            {
                if (!string.Equals(candidate.Name, templateName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (template != null)
                {
                    throw new InvalidOperationException($"视觉模板名称重复: {templateName}");
                }

                template = Clone(candidate);
            }
        }

        if (template == null)
        {
            throw new KeyNotFoundException($"视觉模板不存在: {templateName}");
        }

        if (string.IsNullOrWhiteSpace(template.TemplatePath) || !File.Exists(template.TemplatePath))
        {
            throw new FileNotFoundException($"视觉模板文件不存在: {template.Name}", template.TemplatePath);
        }

        using CapturedImage templateImage = await _imageCodec
            .LoadAsync(template.TemplatePath, cancellationToken)
            .ConfigureAwait(false);
        using TemplateModel model = await _templateMatcher
            .CreateTemplateAsync(templateImage, createOptions, cancellationToken)
            .ConfigureAwait(false);
        // The model is rebuilt from the stored image with the caller's createOptions on every call
        // rather than cached. The match is awaited before the using declarations dispose the model
        // and then the template image.
        return await model
            .MatchAsync(searchImage, matchOptions, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<VisionTemplateInfo> ImportTemplateAsync(
        string sourceFilePath,
        string name,
        string? cameraKey = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sourceFilePath))
        {
            throw new ArgumentException("模板源文件不能为空。", nameof(sourceFilePath));
        }

        // The source is made absolute first, so a relative path is taken from the process's
        // current directory. The existence check, the extension and the default name all use that
        // full path.
        var fullSourcePath = Path.GetFullPath(sourceFilePath);
        if (!File.Exists(fullSourcePath))
        {
            throw new FileNotFoundException("模板源文件不存在。", fullSourcePath);
        }

        var templateId = Guid.NewGuid();
        var templateDirectory = GetTemplateDirectory(templateId);
        _fileStorageService.EnsureDirectory(templateDirectory);

        var extension = Path.GetExtension(fullSourcePath);
        // The copy keeps the source extension and falls back to .bin: part.png becomes <root>/<new
        // Id in N format>/image.png, and a file without an extension becomes image.bin.
        var targetPath = Path.Combine(templateDirectory, "image" + (string.IsNullOrWhiteSpace(extension) ? ".bin" : extension));
        // The image is copied before any info is saved, so a failed copy adds no index entry.
        await CopyFileAsync(fullSourcePath, targetPath, cancellationToken).ConfigureAwait(false);

        var now = DateTime.Now;
        // A blank name falls back to the source file name without its extension ("part" for
        // part.png), a given name is trimmed, and a null camera key becomes empty.
        var template = new VisionTemplateInfo
        {
            Id = templateId,
            Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(fullSourcePath) : name.Trim(),
            TemplatePath = targetPath,
            CameraKey = cameraKey?.Trim() ?? string.Empty,
            CreatedAt = now,
            ModifiedAt = now
        };
        SaveTemplate(template);
        return Clone(template);
    }

    public void SaveTemplate(VisionTemplateInfo template)
    {
        if (template == null)
        {
            throw new ArgumentNullException(nameof(template));
        }

        // The caller's object is cloned and left unchanged; only the clone gets the defaults and
        // goes into the cache.
        var saved = Clone(template);
        if (saved.Id == Guid.Empty)
        {
            saved.Id = Guid.NewGuid();
        }

        if (string.IsNullOrWhiteSpace(saved.Name))
        {
            saved.Name = saved.Id.ToString("N");
        }

        // CreatedAt comes from the cached entry, so an update keeps the original creation time
        // whatever the caller sent. A new Id, or a cached entry with the default date, gets the
        // current local time.
        var existing = GetTemplateInternal(saved.Id);
        var now = DateTime.Now;
        saved.CreatedAt = existing is null || existing.CreatedAt == default ? now : existing.CreatedAt;
        saved.ModifiedAt = now;

        var templateDirectory = GetTemplateDirectory(saved.Id);
        _fileStorageService.EnsureDirectory(templateDirectory);
        // A blank path points at image.bin in the template directory. Any other path is made
        // absolute against the process's current directory, not the template directory.
        if (string.IsNullOrWhiteSpace(saved.TemplatePath))
        {
            saved.TemplatePath = Path.Combine(templateDirectory, "image.bin");
        }
        else
        {
            saved.TemplatePath = Path.GetFullPath(saved.TemplatePath);
        }

        lock (_gate)
        {
            // saved is already a private clone, so it is cached as is. The index and template.json
            // are both written inside the lock, so concurrent saves cannot interleave their files.
            _templates[saved.Id] = saved;
            SaveIndexUnsafe();
            _jsonStore.WriteAtomic(Path.Combine(templateDirectory, TemplateInfoFileName), saved);
        }
    }

    public bool DeleteTemplate(Guid templateId)
    {
        if (templateId == Guid.Empty)
        {
            return false;
        }

        lock (_gate)
        {
            if (!_templates.Remove(templateId))
            {
                return false;
            }

            SaveIndexUnsafe();
        }

        // The template's directory is removed only after the index has dropped the entry, and
        // outside the lock.
        _fileStorageService.SafeDeleteDirectory(GetTemplateDirectory(templateId));
        return true;
    }

    private Dictionary<Guid, VisionTemplateInfo> LoadIndex()
    {
        _fileStorageService.EnsureDirectory(_rootDirectory);
        var document = _jsonStore.ReadOrDefault<VisionTemplateIndexDocument>(_indexPath)
            ?? new VisionTemplateIndexDocument();
        // If ReadOrDefault gives null, the library starts empty. Empty Ids are dropped, and when
        // Ids repeat, the last entry in the file wins.
        return document.Templates
            .Where(item => item.Id != Guid.Empty)
            .GroupBy(item => item.Id)
            .ToDictionary(group => group.Key, group => NormalizeLoadedTemplate(group.Last()));
    }

    private VisionTemplateInfo? GetTemplateInternal(Guid templateId)
    {
        lock (_gate)
        {
            return _templates.TryGetValue(templateId, out var template) ? template : null;
        }
    }

    private void SaveIndexUnsafe()
    {
        var document = new VisionTemplateIndexDocument
        {
            Templates = _templates.Values
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(Clone)
                .ToList()
        };
        _jsonStore.WriteAtomic(_indexPath, document);
    }

    /// <summary>
    /// Changes the loaded entry in place. A blank path becomes image.bin in the template's
    /// directory, a relative path is joined to that directory, and a rooted path is kept as
    /// written. Null Metadata becomes an empty case-insensitive dictionary.
    /// </summary>
    private VisionTemplateInfo NormalizeLoadedTemplate(VisionTemplateInfo template)
    {
        if (string.IsNullOrWhiteSpace(template.TemplatePath))
        {
            template.TemplatePath = Path.Combine(GetTemplateDirectory(template.Id), "image.bin");
        }
        else if (!Path.IsPathRooted(template.TemplatePath))
        {
            template.TemplatePath = Path.Combine(GetTemplateDirectory(template.Id), template.TemplatePath);
        }

        if (template.Metadata == null)
        {
            template.Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        return template;
    }

    private string GetTemplateDirectory(Guid templateId)
    {
        return Path.Combine(_rootDirectory, templateId.ToString("N"));
    }

    private static async Task CopyFileAsync(
        string sourcePath,
        string targetPath,
        CancellationToken cancellationToken)
    {
        await using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        // FileMode.Create overwrites any existing file at the target, and FileShare.None keeps
        // other openers out until the copy finishes.
        await using var target = new FileStream(
            targetPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None);
        await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gives the copy its own case-insensitive Metadata dictionary, empty when the source has none,
    /// so edits to a copy's Metadata never reach the cache.
    /// </summary>
    private static VisionTemplateInfo Clone(VisionTemplateInfo source)
    {
        return new VisionTemplateInfo
        {
            Id = source.Id,
            Name = source.Name,
            Description = source.Description,
            TemplatePath = source.TemplatePath,
            CameraKey = source.CameraKey,
            CreatedAt = source.CreatedAt,
            ModifiedAt = source.ModifiedAt,
            Metadata = new Dictionary<string, string>(
                source.Metadata ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase)
        };
    }

    private sealed class VisionTemplateIndexDocument
    {
        public List<VisionTemplateInfo> Templates { get; set; } = new();
    }
}
