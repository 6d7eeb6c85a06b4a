using System.Collections.ObjectModel;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.ViewModels.Projects.Files;

/// <summary>
/// A file or folder of the files screen: a row of the folder's list, or a node of the folder tree.
/// A tree node built with the file service loads its subfolders when it is first expanded; until
/// then a folder that has children holds one null placeholder so the tree shows its arrow.
/// </summary>
public class FileItemViewModel : ViewModelBase
{
    /// <summary>
    /// Compared case-insensitively with the last extension of Name only, so "photo.JPG" counts as
    /// an image and "a.tar.gz" is checked as ".gz".
    /// </summary>
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic" };
    private static readonly string[] TextExtensions = { ".txt", ".log", ".csv", ".json", ".xml", ".md", ".ini", ".cfg" };
    private static readonly string[] OfficeExtensions = { ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".rtf" };

    private readonly IFileService? _fileService;
    private bool _childrenLoaded;
    private Guid? _id;
    private string _name = string.Empty;
    private string _path = string.Empty;
    private bool _isDirectory;
    private long _size;
    private DateTime _createdAt;
    private DateTime _lastModifiedAt;
    private int? _currentVersion;
    private bool _hasChildren;
    private bool _isExpanded;
    private bool _isLocked;
    private string? _lockedBy;
    private bool _isCached;
    private bool _isDownloading;
    private double _downloadProgress;

    public FileItemViewModel()
    {
    }

    public FileItemViewModel(IFileService fileService)
    {
        _fileService = fileService;
    }

    public Guid? Id { get => _id; set => SetProperty(ref _id, value); }

    public string Name
    {
        get => _name;
        set
        {
            // The type flags are derived from Name's extension, so they are re-raised only when
            // Name really changes.
            if (SetProperty(ref _name, value))
            {
                OnPropertyChanged(nameof(IsImage));
                OnPropertyChanged(nameof(IsPdf));
                OnPropertyChanged(nameof(IsTextFile));
                OnPropertyChanged(nameof(IsOfficeDocument));
            }
        }
    }

    public string Path { get => _path; set => SetProperty(ref _path, value); }

    public bool IsDirectory { get => _isDirectory; set => SetProperty(ref _isDirectory, value); }

    public long Size
    {
        get => _size;
        set
        {
            if (SetProperty(ref _size, value))
                OnPropertyChanged(nameof(FormattedSize));
        }
    }

    /// <summary>Binary thresholds: 1536 bytes is "1.5 KB".</summary>
    public string FormattedSize => IsDirectory ? string.Empty :
        Size < 1024 ? $"{Size} B" :
        Size < 1024 * 1024 ? $"{Size / 1024.0:F1} KB" :
        Size < 1024L * 1024 * 1024 ? $"{Size / (1024.0 * 1024):F1} MB" :
        $"{Size / (1024.0 * 1024 * 1024):F2} GB";

    public DateTime CreatedAt { get => _createdAt; set => SetProperty(ref _createdAt, value); }

    public DateTime LastModifiedAt { get => _lastModifiedAt; set => SetProperty(ref _lastModifiedAt, value); }

    public int? CurrentVersion { get => _currentVersion; set => SetProperty(ref _currentVersion, value); }

    public ObservableCollection<FileItemViewModel> Children { get; } = new();

    public bool HasChildren
    {
        get => _hasChildren;
        set
        {
            if (!SetProperty(ref _hasChildren, value))
                return;
            // The null placeholder goes in only for a lazy node that is not loaded and still
            // empty. Anything bound to Children must tolerate that null entry.
            if (value && _fileService != null && !_childrenLoaded && Children.Count == 0)
                Children.Add(null!);
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // This call is not awaited. _childrenLoaded is set only after a successful load, so
            // collapsing and expanding during a slow load starts a second listing.
            if (SetProperty(ref _isExpanded, value) && value && _fileService != null && !_childrenLoaded)
                _ = LoadChildrenAsync();
        }
    }

    public bool IsLocked { get => _isLocked; set => SetProperty(ref _isLocked, value); }

    public string? LockedBy { get => _lockedBy; set => SetProperty(ref _lockedBy, value); }

    public bool IsCached { get => _isCached; set => SetProperty(ref _isCached, value); }

    public bool IsDownloading { get => _isDownloading; set => SetProperty(ref _isDownloading, value); }

    /// <summary>Percent, 0 to 100.</summary>
    public double DownloadProgress { get => _downloadProgress; set => SetProperty(ref _downloadProgress, value); }

    public bool IsImage => HasExtension(ImageExtensions);

    public bool IsPdf => HasExtension(".pdf");

    public bool IsTextFile => HasExtension(TextExtensions);

    public bool IsOfficeDocument => HasExtension(OfficeExtensions);

    private bool HasExtension(params string[] extensions) =>
        !IsDirectory && extensions.Contains(System.IO.Path.GetExtension(Name), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The subfolders of this folder, each again a lazy node. A failed listing keeps the
    /// placeholder, so the next expansion tries again.
    /// </summary>
    private async Task LoadChildrenAsync()
    {
        try
        {
            var tree = await _fileService!.GetFileTreeAsync(Path);
            // If GetFileTreeAsync throws, that happens before this Clear, so the placeholder
            // stays. Only subfolders are added here; files of tree are not.
            Children.Clear();
            // OrderBy uses the default string comparer, which is culture-sensitive.
            foreach (var folder in tree.Folders.OrderBy(f => f.Name))
            {
                // Each child gets the same service, so it is lazy too. HasChildren runs after the
                // constructor in the initializer, so a child with subfolders gets its own
                // placeholder.
                Children.Add(new FileItemViewModel(_fileService)
                {
                    Id = folder.Id,
                    Name = folder.Name,
                    Path = folder.Path,
                    IsDirectory = true,
                    CreatedAt = folder.CreatedAt,
                    LastModifiedAt = folder.LastModifiedAt,
                    IsLocked = folder.IsLocked,
                    LockedBy = folder.LockedBy,
                    CurrentVersion = folder.CurrentVersion,
                    HasChildren = folder.HasChildren
                });
            }
            // This flag is set only after the whole list is built; until then every expansion
            // tries to load again.
            _childrenLoaded = true;
        }
        catch (Exception)
        {
            // This writes the field, not the property, so the setter does not run again. The
            // raised change lets the tree fold the node, and the next expansion reloads.
            _isExpanded = false;
            OnPropertyChanged(nameof(IsExpanded));
        }
    }
}
