/*
 * Maps virtual paths onto the folder where the VFS drive is mounted, and performs listing,
 * metadata, folder creation, rename, upload, read, download and open there through System.IO.
 * Deletion and cached file ids come from the file system handler instead, while file locations,
 * task links, name lookups and versions come from HTTP endpoints. Most synchronous methods do the
 * work and their async twins run them through Task.Run; deletion is the reverse, with the sync
 * call blocking on the async one. Each mount-based operation first checks that the VFS is running
 * and converts the path with GetPhysicalPath. A FileSystemWatcher on the mount point follows the
 * VFS status and re-raises its events as FileSystemChanged.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Services.TimeTracking;
using BrameLor.Wpf.Services.VFS;
using BrameLor.Application.Common;
using BrameLor.Application.VFS.Common;
using BrameLor.Application.VFS.Queries.GetFileLocation;
using BrameLor.Application.Projects.Common;
using BrameLor.Application.Tasks.Common;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Сервис для работы с файлами через VFS
/// </summary>
public class FileService : IFileService, IDisposable
{
    /// <summary>
    /// Supplies IsRunning, MountPoint and the StatusChanged event; every mount-based method checks
    /// IsRunning before touching the disk, because MountPoint is only meaningful while the drive is
    /// up.
    /// </summary>
    private readonly IVFSService _vfsService;
    /// <summary>
    /// Used only for deletion and for the cached metadata that adds ids, lock state and versions to
    /// tree listings; the other file operations bypass it and work on the mounted folder directly.
    /// </summary>
    private readonly IFileSystemHandler _fileSystemHandler;
    /// <summary>
    /// All HTTP lookups go through this client, so their relative URLs are resolved against
    /// whatever BaseAddress it was configured with.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<FileService> _logger;
    /// <summary>
    /// Optional; when both trackers are null, opening a file records nothing and no background work
    /// is started.
    /// </summary>
    private readonly IVfsFileActivityTracker? _vfsActivityTracker;
    /// <summary>Обёртка под DI: слабая ассоциация «открытие в VFS в окне задачи / файла».</summary>
    private readonly ITaskWeakFileAssociationTracker? _weakFileTracker;
    /// <summary>
    /// Optional; without it the time-tracking records are written with a null project id.
    /// </summary>
    private readonly IVfsProjectResolver? _vfsProjectResolver;
    /// <summary>
    /// Null while the VFS is stopped, while the mount point is unavailable, or after a failed
    /// start; only InitializeFileSystemWatcher and DisposeFileSystemWatcher assign it.
    /// </summary>
    private FileSystemWatcher? _fileSystemWatcher;

    /// <summary>
    /// Префикс API для нового VFS контроллера
    /// </summary>
    private const string VfsApiPrefix = "/api/v1/vfs";

    /// <summary>
    /// Событие изменения файловой системы
    /// </summary>
    public event EventHandler<FileSystemChangedEventArgs>? FileSystemChanged;

    /// <summary>
    /// Конструктор
    /// </summary>
    public FileService(
        IVFSService vfsService,
        IFileSystemHandler fileSystemHandler,
        HttpClient httpClient,
        ILogger<FileService> logger,
        IVfsFileActivityTracker? vfsActivityTracker = null,
        ITaskWeakFileAssociationTracker? weakFileTracker = null,
        IVfsProjectResolver? vfsProjectResolver = null)
    {
        _vfsService = vfsService;
        _fileSystemHandler = fileSystemHandler;
        _httpClient = httpClient;
        _logger = logger;
        _vfsActivityTracker = vfsActivityTracker;
        _weakFileTracker = weakFileTracker;
        _vfsProjectResolver = vfsProjectResolver;

        // Subscribing before the IsRunning check means a start that happens between the two still
        // creates the watcher; if both paths fire, the null guard in InitializeFileSystemWatcher
        // makes the second call a no-op.
        _vfsService.StatusChanged += OnVFSStatusChanged;

        // Инициализируем watcher только если VFS уже запущен
        if (_vfsService.IsRunning)
        {
            InitializeFileSystemWatcher();
        }
    }

    /// <summary>
    /// Ties the watcher's lifetime to the mount: a running notification builds it (or does nothing
    /// if one exists), any other notification disposes it.
    /// </summary>
    private void OnVFSStatusChanged(object? sender, VFSServiceStatusEventArgs e)
    {
        if (e.IsRunning)
        {
            InitializeFileSystemWatcher();
        }
        else
        {
            DisposeFileSystemWatcher();
        }
    }

    private void InitializeFileSystemWatcher()
    {
        // Keeps initialization idempotent, so repeated running notifications never stack watchers
        // or deliver each change twice.
        if (_fileSystemWatcher != null)
            return;

        try
        {
            var mountPoint = _vfsService.MountPoint;
            // The mount point can be unset or not yet visible right after start; in that case no
            // watcher exists until the next running notification triggers another attempt.
            if (string.IsNullOrEmpty(mountPoint) || !Directory.Exists(mountPoint))
            {
                _logger.LogWarning("Невозможно инициализировать FileSystemWatcher: точка монтирования VFS недоступна.");
                return;
            }

            _logger.LogInformation("Инициализация FileSystemWatcher для пути: {MountPoint}", mountPoint);

            // Reports creation, deletion and rename of files and folders plus last-write changes
            // anywhere below the mount point; changes that touch only attributes or security
            // produce no event.
            _fileSystemWatcher = new FileSystemWatcher(mountPoint)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                IncludeSubdirectories = true,
                EnableRaisingEvents = true
            };

            _fileSystemWatcher.Created += OnCreated;
            _fileSystemWatcher.Changed += OnChanged;
            _fileSystemWatcher.Deleted += OnDeleted;
            _fileSystemWatcher.Renamed += OnRenamed;
            _fileSystemWatcher.Error += OnError;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при инициализации FileSystemWatcher.");
            // Resetting the field lets a later running notification try again instead of being
            // stopped by the guard at the top.
            _fileSystemWatcher = null;
        }
    }

    /// <summary>
    /// The create, change and delete handlers all forward the watcher data with null old path and
    /// old name; only OnRenamed fills those two values.
    /// </summary>
    private void OnCreated(object sender, FileSystemEventArgs e)
    {
        _logger.LogDebug("Watcher: создан {Path}", e.FullPath);
        FileSystemChanged?.Invoke(
            this,
            new FileSystemChangedEventArgs(e.ChangeType, e.FullPath, e.Name, null, null)
        );
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        _logger.LogDebug("Watcher: изменён {Path}", e.FullPath);
        FileSystemChanged?.Invoke(
            this,
            new FileSystemChangedEventArgs(e.ChangeType, e.FullPath, e.Name, null, null)
        );
    }

    private void OnDeleted(object sender, FileSystemEventArgs e)
    {
        _logger.LogDebug("Watcher: удален {Path}", e.FullPath);
        FileSystemChanged?.Invoke(
            this,
            new FileSystemChangedEventArgs(e.ChangeType, e.FullPath, e.Name, null, null)
        );
    }

    /// <summary>
    /// For a rename of X:\docs\a.txt to X:\docs\b.txt, FullPath is X:\docs\b.txt, Name is b.txt,
    /// and the old values are X:\docs\a.txt and a.txt.
    /// </summary>
    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        _logger.LogDebug("Watcher: переименован {OldPath} -> {Path}", e.OldFullPath, e.FullPath);
        FileSystemChanged?.Invoke(
            this,
            new FileSystemChangedEventArgs(e.ChangeType, e.FullPath, e.Name, e.OldFullPath, e.OldName)
        );
    }

    /// <summary>
    /// The error is only logged; the watcher stays in place, nothing is rescanned, and subscribers
    /// of FileSystemChanged are not told that events may have been lost.
    /// </summary>
    private void OnError(object sender, ErrorEventArgs e)
    {
        _logger.LogError(e.GetException(), "Произошла ошибка в FileSystemWatcher.");
    }

    /// <summary>
    /// Events are switched off before unsubscribing so no callback runs against a half-torn-down
    /// watcher; clearing the field lets a later start build a fresh one. Calling it with no watcher
    /// does nothing.
    /// </summary>
    private void DisposeFileSystemWatcher()
    {
        if (_fileSystemWatcher != null)
        {
            _logger.LogInformation("Остановка FileSystemWatcher.");
            _fileSystemWatcher.EnableRaisingEvents = false;
            _fileSystemWatcher.Created -= OnCreated;
            _fileSystemWatcher.Changed -= OnChanged;
            _fileSystemWatcher.Deleted -= OnDeleted;
            _fileSystemWatcher.Renamed -= OnRenamed;
            _fileSystemWatcher.Error -= OnError;
            _fileSystemWatcher.Dispose();
            _fileSystemWatcher = null;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Unsubscribing from StatusChanged first prevents a later status change from recreating a
    /// watcher on a disposed service. The injected HttpClient and handlers are not disposed here.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _vfsService.StatusChanged -= OnVFSStatusChanged;
            DisposeFileSystemWatcher();
        }
    }

    /// <summary>
    /// Получить дерево файлов и папок по виртуальному пути
    /// </summary>
    public async Task<DirectoryTreeDto> GetFileTreeAsync(string virtualPath = "/")
    {
        // The async wrappers run the synchronous version on the thread pool so disk I/O on the
        // mounted drive does not block the caller; results and exceptions are the same as the sync
        // method's.
        return await Task.Run(() => GetFileTree(virtualPath));
    }

    /// <summary>
    /// Получить дерево файлов и папок по виртуальному пути (синхронная версия)
    /// </summary>
    public DirectoryTreeDto GetFileTree(string virtualPath = "/")
    {
        // Returns an empty tree carrying only Path when the VFS is stopped or the folder is
        // missing; any other failure is rethrown as InvalidOperationException with the original as
        // InnerException.
        try
        {
            if (!_vfsService.IsRunning)
            {
                _logger.LogWarning("VFS не запущен. Невозможно получить дерево файлов.");
                return new DirectoryTreeDto { Path = virtualPath };
            }

            // For mount point X:\ and virtual path /docs, the folder read is X:\docs.
            var physicalPath = GetPhysicalPath(virtualPath);
            _logger.LogDebug("Получение дерева файлов: виртуальный={VirtualPath}, физический={PhysicalPath}",
                virtualPath, physicalPath);

            if (!Directory.Exists(physicalPath))
            {
                _logger.LogWarning("Папка не существует: {PhysicalPath}", physicalPath);
                return new DirectoryTreeDto { Path = virtualPath };
            }

            // Lists a single level only; nested folders are not read, and HasChildren tells the
            // tree whether an expand arrow is needed.
            var dirInfo = new DirectoryInfo(physicalPath);

            // Получаем подпапки
            var folders = dirInfo.GetDirectories()
                .Select(dir => new FileMetadataDto
                {
                    Name = dir.Name,
                    Path = CombineVirtualPath(virtualPath, dir.Name),
                    IsDirectory = true,
                    Size = 0,
                    CreatedAt = dir.CreationTime,
                    LastModifiedAt = dir.LastWriteTime,
                    Attributes = (uint)dir.Attributes,
                    HasChildren = DirectoryHasChildrenSafe(dir)
                })
                .ToList();

            // Получаем файлы (исключая временные файлы)
            var files = dirInfo.GetFiles()
                .Where(file => !TemporaryFileDetector.IsTemporaryFile(file.Name))
                .Select(file => new FileMetadataDto
                {
                    Name = file.Name,
                    Path = CombineVirtualPath(virtualPath, file.Name),
                    IsDirectory = false,
                    Size = file.Length,
                    CreatedAt = file.CreationTime,
                    LastModifiedAt = file.LastWriteTime,
                    Attributes = (uint)file.Attributes
                })
                .ToList();

            // ⭐ ОБОГАЩЕНИЕ: Попытаться получить ID из кэша VFS для файлов
            try
            {
                // Blocks on the handler's async call; when reached through GetFileTreeAsync this
                // wait happens on a thread-pool thread rather than the caller's.
                var cachedFiles = _fileSystemHandler.GetDirectoryContentsAsync(virtualPath)
                    .GetAwaiter()
                    .GetResult();

                // With no cache entries the listing is returned unchanged, leaving Id, lock and
                // version fields at their defaults.
                if (cachedFiles != null && cachedFiles.Any())
                {
                    // Обогащаем файлы
                    foreach (var file in files)
                    {
                        // Matches by exact, case-sensitive name and requires a non-directory
                        // entry, so a folder with the same name as a file never lends it its id;
                        // each file scans the whole cached list.
                        var cachedFile = cachedFiles.FirstOrDefault(c => !c.IsDirectory && c.Name == file.Name);
                        if (cachedFile != null)
                        {
                            file.Id = cachedFile.FileId;
                            file.IsLocked = cachedFile.IsLocked;
                            file.LockedBy = cachedFile.LockedByUser;
                            file.CurrentVersion = cachedFile.Version;

                            // Проверь, есть ли файл в локальном кэше VFS (кэшированные блоки)
                            if (cachedFile.FileId.HasValue && cachedFile.FileId.Value != Guid.Empty)
                            {
                                // The local block cache is consulted only for entries that carry a
                                // non-empty id; others keep IsCached at its default.
                                file.IsCached = _fileSystemHandler.IsFileCachedLocally(cachedFile.FileId.Value);
                            }
                        }
                    }

                    // Обогащаем папки
                    foreach (var folder in folders)
                    {
                        // Folders take only their id from the cache; lock and version data are
                        // filled in for files alone.
                        var cachedFolder = cachedFiles.FirstOrDefault(c => c.IsDirectory && c.Name == folder.Name);
                        if (cachedFolder != null)
                        {
                            folder.Id = cachedFolder.FileId;
                        }
                    }

                    // The counts include only entries that found a cache match, for example 3 of
                    // 10 files when only three names were known to the cache.
                    _logger.LogDebug("✅ Метаданные обогащены ID из кэша VFS для {FileCount} файлов и {FolderCount} папок",
                        files.Count(f => f.Id.HasValue), folders.Count(f => f.Id.HasValue));
                }
            }
            catch (Exception ex)
            {
                // Если не можем получить ID из кэша, продолжаем без ID - это нормально
                _logger.LogWarning(ex, "⚠️ Не удалось получить ID файлов из кэша VFS, продолжаем без ID");
            }

            _logger.LogInformation("Получено {FolderCount} папок и {FileCount} файлов для {VirtualPath}",
                folders.Count, files.Count, virtualPath);

            return new DirectoryTreeDto
            {
                Path = virtualPath,
                Folders = folders,
                Files = files
            };
        }
        catch (UnauthorizedAccessException ex)
        {
            // Access denial gets its own message, but both handlers wrap the error, so callers
            // always see InvalidOperationException and must read InnerException for the cause.
            _logger.LogError(ex, "Нет доступа к папке: {VirtualPath}", virtualPath);
            throw new InvalidOperationException($"Нет доступа к папке {virtualPath}", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении дерева файлов: {VirtualPath}", virtualPath);
            throw new InvalidOperationException($"Не удалось получить список файлов для {virtualPath}", ex);
        }
    }

    /// <summary>
    /// Проверяет наличие подпапок, не падая при «битой» ссылке на диске WinFsp (как ветка «лишней ноды» в дереве).
    /// </summary>
    private static bool DirectoryHasChildrenSafe(DirectoryInfo dir)
    {
        try
        {
            // EnumerateDirectories is lazy and Any stops at the first entry, so a large folder is
            // not fully listed just to answer yes; any exception counts as no children.
            return dir.EnumerateDirectories().Any();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Получить метаданные файла/папки по виртуальному пути
    /// </summary>
    public async Task<FileMetadataDto?> GetFileMetadataAsync(string virtualPath)
    {
        return await Task.Run(() => GetFileMetadata(virtualPath));
    }

    /// <summary>
    /// Получить метаданные файла/папки по виртуальному пути (синхронная версия)
    /// </summary>
    public FileMetadataDto? GetFileMetadata(string virtualPath)
    {
        // Null stands for a stopped VFS, a missing path and any failure alike, so callers that
        // need to tell these apart must check IsRunning themselves.
        try
        {
            if (!_vfsService.IsRunning)
            {
                _logger.LogWarning("VFS не запущен. Невозможно получить метаданные.");
                return null;
            }

            var physicalPath = GetPhysicalPath(virtualPath);
            _logger.LogDebug("Получение метаданных: виртуальный={VirtualPath}, физический={PhysicalPath}",
                virtualPath, physicalPath);

            // Проверяем папку
            if (Directory.Exists(physicalPath))
            {
                var dirInfo = new DirectoryInfo(physicalPath);
                return new FileMetadataDto
                {
                    Name = dirInfo.Name,
                    Path = virtualPath,
                    IsDirectory = true,
                    Size = 0,
                    CreatedAt = dirInfo.CreationTime,
                    LastModifiedAt = dirInfo.LastWriteTime,
                    Attributes = (uint)dirInfo.Attributes,
                    HasChildren = dirInfo.EnumerateDirectories().Any()
                };
            }

            // Проверяем файл
            if (File.Exists(physicalPath))
            {
                var fileInfo = new FileInfo(physicalPath);
                return new FileMetadataDto
                {
                    Name = fileInfo.Name,
                    Path = virtualPath,
                    IsDirectory = false,
                    Size = fileInfo.Length,
                    CreatedAt = fileInfo.CreationTime,
                    LastModifiedAt = fileInfo.LastWriteTime,
                    Attributes = (uint)fileInfo.Attributes
                };
            }

            _logger.LogDebug("Файл/папка не найдены: {VirtualPath}", virtualPath);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении метаданных: {VirtualPath}", virtualPath);
            return null;
        }
    }

    /// <summary>
    /// Создать папку в файловой системе VFS
    /// </summary>
    public async Task<CreateFileResult> CreateFolderAsync(string virtualPath)
    {
        return await Task.Run(() => CreateFolder(virtualPath));
    }

    /// <summary>
    /// Создать папку в файловой системе VFS (синхронная версия)
    /// </summary>
    public CreateFileResult CreateFolder(string virtualPath)
    {
        // The not-running exception is thrown inside the try, so it reaches callers wrapped in the
        // generic folder-creation InvalidOperationException, with the original as InnerException.
        try
        {
            if (!_vfsService.IsRunning)
            {
                throw new InvalidOperationException("VFS не запущен. Запустите виртуальный диск перед операциями с файлами.");
            }

            var physicalPath = GetPhysicalPath(virtualPath);
            _logger.LogInformation("Создание папки: виртуальный={VirtualPath}, физический={PhysicalPath}",
                virtualPath, physicalPath);

            // CreateDirectory also creates missing parents and returns the existing folder without
            // error, so creating a folder that already exists succeeds; HasChildren is still
            // reported as false in that case.
            var dirInfo = Directory.CreateDirectory(physicalPath);

            _logger.LogInformation("Папка успешно создана: {VirtualPath}", virtualPath);

            return new CreateFileResult
            {
                VirtualPath = virtualPath,
                Name = dirInfo.Name,
                IsDirectory = true,
                Size = 0,
                CreationTime = dirInfo.CreationTime,
                LastWriteTime = dirInfo.LastWriteTime,
                HasChildren = false
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка создания папки: {VirtualPath}", virtualPath);
            throw new InvalidOperationException($"Не удалось создать папку {virtualPath}", ex);
        }
    }

    /// <summary>
    /// Удалить файл/папку из файловой системы VFS
    /// </summary>
    public async Task<bool> DeleteFileAsync(string virtualPath, bool isDirectory)
    {
        // Both delete entry points share DeleteFileInternalAsync; the sync one blocks with
        // GetAwaiter().GetResult, which rethrows the original exception rather than an
        // AggregateException.
        return await DeleteFileInternalAsync(virtualPath, isDirectory);
    }

    /// <summary>
    /// Удалить файл/папку из файловой системы VFS (синхронная версия)
    /// </summary>
    public bool DeleteFile(string virtualPath, bool isDirectory)
    {
        return DeleteFileInternalAsync(virtualPath, isDirectory).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Deletes through the file system handler instead of removing anything under the mount point.
    /// False means the VFS is stopped or the handler reported failure; exceptions are rethrown as
    /// InvalidOperationException with the original message appended.
    /// </summary>
    private async Task<bool> DeleteFileInternalAsync(string virtualPath, bool isDirectory)
    {
        try
        {
            if (!_vfsService.IsRunning)
            {
                _logger.LogWarning("VFS не запущен. Невозможно удалить файл/папку.");
                return false;
            }

            var fileType = isDirectory ? "папки" : "файла";
            _logger.LogInformation("Удаление {Type}: {VirtualPath} (через API)", fileType, virtualPath);

            var success = await _fileSystemHandler.DeleteAsync(virtualPath, isDirectory);

            if (success)
            {
                _logger.LogInformation("Успешно удален {Type}: {VirtualPath}", fileType, virtualPath);
            }
            else
            {
                _logger.LogWarning("Не удалось удалить {Type}: {VirtualPath} — сервер отклонил запрос",
                    fileType, virtualPath);
            }

            return success;
        }
        catch (Exception ex)
        {
            var fileType = isDirectory ? "папки" : "файла";
            _logger.LogError(ex, "Ошибка удаления {Type}: {VirtualPath}", fileType, virtualPath);
            throw new InvalidOperationException($"Не удалось удалить {virtualPath}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Переименовать или переместить файл/папку
    /// </summary>
    public async Task<bool> RenameFileAsync(string oldVirtualPath, string newVirtualPath)
    {
        return await Task.Run(() => RenameFile(oldVirtualPath, newVirtualPath));
    }

    /// <summary>
    /// Переименовать или переместить файл/папку (синхронная версия)
    /// </summary>
    public bool RenameFile(string oldVirtualPath, string newVirtualPath)
    {
        // Every failure returns false, including a destination that already exists, because both
        // Directory.Move and File.Move throw in that case and the catch swallows it.
        try
        {
            if (!_vfsService.IsRunning)
            {
                _logger.LogWarning("VFS не запущен. Невозможно переименовать файл/папку.");
                return false;
            }

            var oldPhysicalPath = GetPhysicalPath(oldVirtualPath);
            var newPhysicalPath = GetPhysicalPath(newVirtualPath);

            _logger.LogInformation("Переименование: {OldVirtualPath} -> {NewVirtualPath}", 
                oldVirtualPath, newVirtualPath);

            // Whether to move a folder or a file is decided from the old path alone; the new path
            // is only mapped and not checked before the move.
            var isDirectory = Directory.Exists(oldPhysicalPath);
            var isFile = File.Exists(oldPhysicalPath);

            if (!isDirectory && !isFile)
            {
                _logger.LogWarning("Файл/папка не существует: {OldPhysicalPath}", oldPhysicalPath);
                return false;
            }

            // Выполняем переименование/перемещение
            if (isDirectory)
            {
                // Directory.Move moves the folder with its whole subtree, so one call covers both
                // renaming and relocating, for example /a/old to /b/new.
                Directory.Move(oldPhysicalPath, newPhysicalPath);
            }
            else
            {
                File.Move(oldPhysicalPath, newPhysicalPath);
            }

            _logger.LogInformation("Успешно переименован: {OldVirtualPath} -> {NewVirtualPath}", 
                oldVirtualPath, newVirtualPath);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка переименования: {OldVirtualPath} -> {NewVirtualPath}", 
                oldVirtualPath, newVirtualPath);
            return false;
        }
    }

    /// <summary>
    /// Загрузить файл из локальной системы в VFS
    /// </summary>
    public async Task<UploadResult> UploadFileAsync(string localFilePath, string virtualPath)
    {
        return await Task.Run(() => UploadFile(localFilePath, virtualPath));
    }

    /// <summary>
    /// Загрузить файл из локальной системы в VFS (синхронная версия)
    /// </summary>
    public UploadResult UploadFile(string localFilePath, string virtualPath)
    {
        // Never throws: every outcome, including exceptions, is reported through Success and
        // ErrorMessage on the returned result.
        try
        {
            if (!_vfsService.IsRunning)
            {
                return new UploadResult
                {
                    VirtualPath = virtualPath,
                    Success = false,
                    ErrorMessage = "VFS не запущен. Запустите виртуальный диск перед загрузкой файлов."
                };
            }

            if (!System.IO.File.Exists(localFilePath))
            {
                return new UploadResult
                {
                    VirtualPath = virtualPath,
                    Success = false,
                    ErrorMessage = $"Локальный файл не найден: {localFilePath}"
                };
            }

            var physicalPath = GetPhysicalPath(virtualPath);
            _logger.LogInformation("Загрузка файла: локальный={LocalPath} -> виртуальный={VirtualPath}, физический={PhysicalPath}",
                localFilePath, virtualPath, physicalPath);

            // Убедиться что папка назначения существует
            var parentDir = Path.GetDirectoryName(physicalPath);
            // For X:\docs\sub\a.txt the parent X:\docs\sub is created with all missing ancestors;
            // GetDirectoryName yields null for a root path, which the check skips.
            if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
            {
                Directory.CreateDirectory(parentDir);
            }

            // Копируем файл
            System.IO.File.Copy(localFilePath, physicalPath, overwrite: true);

            // The size is read back from the copy under the mount point after the copy, not from
            // the local source file.
            var fileInfo = new FileInfo(physicalPath);
            _logger.LogInformation("Файл успешно загружен: {VirtualPath}, размер={Size}",
                virtualPath, fileInfo.Length);

            return new UploadResult
            {
                VirtualPath = virtualPath,
                Size = fileInfo.Length,
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка загрузки файла: {LocalPath} -> {VirtualPath}",
                localFilePath, virtualPath);
            return new UploadResult
            {
                VirtualPath = virtualPath,
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Прочитать содержимое файла
    /// </summary>
    public async Task<byte[]> ReadFileAsync(string virtualPath)
    {
        return await Task.Run(() => ReadFile(virtualPath));
    }

    /// <summary>
    /// Прочитать содержимое файла (синхронная версия)
    /// </summary>
    public byte[] ReadFile(string virtualPath)
    {
        // Both the not-running and the missing-file exceptions are thrown inside the try and
        // rewrapped, so callers get InvalidOperationException and find the specific cause in
        // InnerException.
        try
        {
            if (!_vfsService.IsRunning)
            {
                throw new InvalidOperationException("VFS не запущен. Невозможно прочитать файл.");
            }

            var physicalPath = GetPhysicalPath(virtualPath);
            _logger.LogDebug("Чтение файла: виртуальный={VirtualPath}, физический={PhysicalPath}",
                virtualPath, physicalPath);

            if (!File.Exists(physicalPath))
            {
                throw new FileNotFoundException($"Файл не найден: {virtualPath}");
            }

            // Reads the whole file into one array, so memory use equals the file size and very
            // large files can fail here.
            var content = File.ReadAllBytes(physicalPath);
            _logger.LogInformation("Файл прочитан: {VirtualPath}, размер={Size} байт",
                virtualPath, content.Length);

            return content;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка чтения файла: {VirtualPath}", virtualPath);
            throw new InvalidOperationException($"Не удалось прочитать файл {virtualPath}", ex);
        }
    }

    /// <summary>
    /// Скачать файл из VFS в локальную систему
    /// </summary>
    public async Task<bool> DownloadFileAsync(string virtualPath, string localDestinationPath)
    {
        return await Task.Run(() => DownloadFile(virtualPath, localDestinationPath));
    }

    /// <summary>
    /// Скачать файл из VFS в локальную систему (синхронная версия)
    /// </summary>
    public bool DownloadFile(string virtualPath, string localDestinationPath)
    {
        // Works like UploadFile in reverse but reports only a bool; an existing file at the
        // destination is overwritten.
        try
        {
            if (!_vfsService.IsRunning)
            {
                _logger.LogWarning("VFS не запущен. Невозможно скачать файл.");
                return false;
            }

            var physicalPath = GetPhysicalPath(virtualPath);
            _logger.LogInformation("Скачивание файла: виртуальный={VirtualPath} -> локальный={LocalPath}",
                virtualPath, localDestinationPath);

            if (!File.Exists(physicalPath))
            {
                _logger.LogWarning("Файл не существует: {PhysicalPath}", physicalPath);
                return false;
            }

            // Убедиться что папка назначения существует
            var destDir = Path.GetDirectoryName(localDestinationPath);
            // For C:\out\sub\a.txt the folder C:\out\sub is created first so the copy cannot fail
            // on a missing directory.
            if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            // Копируем файл
            File.Copy(physicalPath, localDestinationPath, overwrite: true);

            _logger.LogInformation("Файл успешно скачан: {VirtualPath} -> {LocalPath}",
                virtualPath, localDestinationPath);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка скачивания файла: {VirtualPath} -> {LocalPath}",
                virtualPath, localDestinationPath);
            return false;
        }
    }

    /// <summary>
    /// Открыть файл с помощью ассоциированного приложения (asynchronous)
    /// </summary>
    public async Task<bool> OpenFileAsync(string virtualPath)
    {
        return await Task.Run(() => OpenFile(virtualPath));
    }

    /// <summary>
    /// Открыть файл с помощью ассоциированного приложения (синхронная версия)
    /// </summary>
    public bool OpenFile(string virtualPath)
    {
        try
        {
            if (!_vfsService.IsRunning)
            {
                _logger.LogWarning("VFS не запущен. Невозможно открыть файл.");
                return false;
            }

            var physicalPath = GetPhysicalPath(virtualPath);
            _logger.LogInformation("Открытие файла: виртуальный={VirtualPath}, физический={PhysicalPath}",
                virtualPath, physicalPath);

            if (!File.Exists(physicalPath))
            {
                _logger.LogWarning("Файл не существует: {PhysicalPath}", physicalPath);
                return false;
            }

            // With UseShellExecute the operating system opens the physical path in the application
            // associated with its extension, the same as a double click in Explorer.
            var processInfo = new ProcessStartInfo
            {
                FileName = physicalPath,
                UseShellExecute = true
            };

            SafeProcessLaunch.Start(processInfo);

            // Tracking is recorded only after the launch call returns without throwing; the method
            // does not wait for the record to finish.
            RecordOpenForTimeTracking(virtualPath);

            _logger.LogInformation("Файл успешно открыт: {VirtualPath}", virtualPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка открытия файла: {VirtualPath}", virtualPath);
            return false;
        }
    }

    /// <summary>
    /// Starts tracking without awaiting it; the task is discarded, which is acceptable only because
    /// RecordOpenForTimeTrackingAsync catches every exception itself.
    /// </summary>
    private void RecordOpenForTimeTracking(string virtualPath)
    {
        if (_vfsActivityTracker == null && _weakFileTracker == null)
        {
            return;
        }

        _ = RecordOpenForTimeTrackingAsync(virtualPath);
    }

    private async Task RecordOpenForTimeTrackingAsync(string virtualPath)
    {
        try
        {
            // Trailing separators are trimmed first, so /docs/report.docx/ yields report.docx,
            // while / yields an empty name and nothing is recorded.
            var fileName = Path.GetFileName(virtualPath.TrimEnd('/', '\\'));
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }

            // ConfigureAwait(false) means the tracker calls below may run on a thread-pool thread
            // rather than the caller's; without a resolver the project id stays null.
            var projectId = _vfsProjectResolver != null
                ? await _vfsProjectResolver.TryResolveProjectIdFromVirtualPathAsync(virtualPath).ConfigureAwait(false)
                : null;

            _vfsActivityTracker?.TryRecordFileOpened(virtualPath, fileName, projectId);
            _weakFileTracker?.RecordFileActivity(virtualPath, fileName, projectId);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Time tracking: не удалось записать Open из FileService {Path}", virtualPath);
        }
    }

    /// <summary>
    /// Получить физический путь для виртуального пути
    /// </summary>
    public string GetPhysicalPath(string virtualPath)
    {
        // Throws rather than guessing a path when the VFS is stopped. The virtual path loses its
        // leading slashes and switches to the platform separator, so with mount X:\ the path
        // /docs/a.txt becomes X:\docs\a.txt, and / maps to the mount point itself.
        if (!_vfsService.IsRunning)
        {
            throw new InvalidOperationException("VFS не запущен. Получение физического пути невозможно.");
        }

        // Преобразуем виртуальный путь (начинающийся с /) в относительный
        var relativePath = virtualPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        
        // Объединяем с точкой монтирования VFS
        return Path.Combine(_vfsService.MountPoint, relativePath);
    }

    /// <summary>
    /// Получить информацию о местоположении файла по ID
    /// </summary>
    public async Task<FileLocationDto?> GetFileLocationAsync(Guid fileId)
    {
        try
        {
            // Загружаем данные из vfs.db через общий API
            var url = $"{VfsApiPrefix}/files/{fileId}/location";
            // The URL starts with a slash and is resolved against the client's BaseAddress, for
            // example /api/v1/vfs/files/{id}/location.
            _logger.LogInformation("GetFileLocation: {Url}", url);
            var response = await _httpClient.GetAsync(url);

            // A non-success status returns null, the same as a parse or network failure, so
            // callers cannot tell not found from error.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("GetFileLocation {FileId}: HTTP {Code}", fileId, (int)response.StatusCode);
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync();
            using var doc = await JsonDocument.ParseAsync(stream);
            var root = doc.RootElement;

            // Falls back to the requested id when the response has no fileId; TryGetGuid throws if
            // the value is not a JSON string, which the catch below turns into a null result.
            var resultFileId = root.TryGetProperty("fileId", out var fileIdElem) && fileIdElem.TryGetGuid(out var fid)
                ? fid
                : fileId;

            Guid? projectId = null;
            // The explicit Null check is needed because TryGetGuid throws on a JSON null instead
            // of returning false; a missing, null or malformed projectId leaves the result without
            // a project.
            if (root.TryGetProperty("projectId", out var projectIdElem) &&
                projectIdElem.ValueKind != JsonValueKind.Null &&
                projectIdElem.TryGetGuid(out var pid))
            {
                projectId = pid;
            }

            // GetString returns null for a JSON null, which becomes an empty string, as does a
            // missing property.
            var path = root.TryGetProperty("path", out var pathElem) ? pathElem.GetString() ?? "" : "";
            var name = root.TryGetProperty("name", out var nameElem) ? nameElem.GetString() ?? "" : "";

            return new FileLocationDto(resultFileId, projectId, path, name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка GetFileLocation {FileId}", fileId);
            return null;
        }
    }

    /// <summary>
    /// Реализация IFileService: связанные задачи по виртуальному пути (DTO часть).
    /// </summary>
    public async Task<IEnumerable<TaskDto>> GetRelatedTasksAsync(string virtualPath)
    {
        try
        {
            // Only the last segment is matched, so /docs/report.docx/ and C:\x\report.docx both
            // search for report.docx; an empty name returns no tasks without a request.
            var fileName = Path.GetFileName(virtualPath.TrimEnd('/', '\\'));
            if (string.IsNullOrWhiteSpace(fileName))
                return Enumerable.Empty<TaskDto>();

            // hasExtension follows the name itself: report.docx passes true, Makefile passes
            // false.
            var matches = await GetTasksByFileNameAsync(fileName, hasExtension: Path.HasExtension(fileName));
            // Only the task id, project id, readable id and title come from the match; every other
            // constructor argument is a fixed default. ToList materializes the result so mapping
            // errors land in the catch below.
            return matches.Select(m => new TaskDto(
                m.TaskId,
                m.ProjectId,
                m.TaskReadableId ?? string.Empty,
                m.TaskTitle,
                null, 0L, 0L, null,
                Array.Empty<long>(),
                null,
                Array.Empty<long>(),
                0L,
                null,
                false,
                null,
                false,
                false)).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении связанных задач для файла {VirtualPath}", virtualPath);
            return Enumerable.Empty<TaskDto>();
        }
    }

    /// <summary>
    /// Глобальный lookup задач, в которые приложен файл с данным именем.
    /// Через <c>GET /api/tasks/by-file</c>.
    /// </summary>
    public async Task<IReadOnlyList<TaskFileMatchDto>> GetTasksByFileNameAsync(
        string fileName,
        bool hasExtension = true)
    {
        try
        {
            // bool.ToString gives True or False, lowercased here to true or false;
            // EscapeDataString turns a b&c.txt into a%20b%26c.txt so the name cannot break the
            // query string.
            var url = $"api/tasks/by-file?name={Uri.EscapeDataString(fileName)}&hasExtension={hasExtension.ToString().ToLowerInvariant()}";

            var response = await _httpClient.GetAsync(url);
            // A non-2xx status throws here and ends in the catch, which returns an empty list; a
            // null JSON body also becomes an empty list, so callers see no matches in every
            // failure case.
            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadFromJsonAsync<List<TaskFileMatchDto>>();
            return result ?? new List<TaskFileMatchDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка lookup задач по файлу {FileName}", fileName);
            return Array.Empty<TaskFileMatchDto>();
        }
    }

    /// <summary>
    /// Глобальный lookup файлов по имени в проекте — через общий vfs-контроллер.
    /// <c>GET /api/v1/vfs/files/by-name</c>.
    /// </summary>
    public async Task<IReadOnlyList<ProjectFileMatchDto>> GetProjectFilesByNameAsync(
        string fileName,
        Guid projectId,
        bool hasExtension = true)
    {
        try
        {
            // The Guid is written in its default hyphenated form; the same empty-list behaviour as
            // the task lookup applies on any failure.
            var url = $"api/v1/vfs/files/by-name?name={Uri.EscapeDataString(fileName)}&projectId={projectId}&hasExtension={hasExtension.ToString().ToLowerInvariant()}";

            var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadFromJsonAsync<List<ProjectFileMatchDto>>();
            return result ?? new List<ProjectFileMatchDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка lookup файла {FileName} в проекте {ProjectId}", fileName, projectId);
            return Array.Empty<ProjectFileMatchDto>();
        }
    }

    /// <summary>
    /// Реализация IFileService: связанные проекты по виртуальному пути (DTO часть).
    /// </summary>
    public async Task<IEnumerable<ProjectDto>> GetRelatedProjectsAsync(string virtualPath)
    {
        try
        {
            _logger.LogDebug("Получение связанных проектов для файла: {VirtualPath}", virtualPath);
            _logger.LogWarning("GetRelatedProjectsAsync: API endpoint еще не реализован");
            return Enumerable.Empty<ProjectDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении связанных проектов для файла {VirtualPath}", virtualPath);
            return Enumerable.Empty<ProjectDto>();
        }
    }

    /// <inheritdoc/>
    public async Task<List<FileVersionInfoDto>> GetFileVersionsAsync(string virtualPath)
    {
        try
        {
            _logger.LogDebug("Запрос версий файла через API: {VirtualPath}", virtualPath);

            // EscapeDataString encodes the slashes as well, so /docs/a.txt is sent as
            // %2Fdocs%2Fa.txt inside the query.
            var encodedPath = Uri.EscapeDataString(virtualPath);
            var url = $"/api/v1/vfs/meta?path={encodedPath}";

            var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var metadata = await response.Content.ReadFromJsonAsync<FileMetadataApiResponse>();

            // A null body, a missing list and an empty list all give an empty result, the same as
            // the error path below.
            if (metadata?.Versions == null || metadata.Versions.Count == 0)
            {
                _logger.LogDebug("Версии не найдены для файла: {VirtualPath}", virtualPath);
                return new List<FileVersionInfoDto>();
            }

            // Versions are returned newest first, so numbers arriving as 1, 3, 2 come back as 3,
            // 2, 1.
            var versions = metadata.Versions
                .Select(v => new FileVersionInfoDto
                {
                    Id = v.Id,
                    VersionNumber = v.VersionNumber,
                    Size = v.Size,
                    Hash = v.Hash,
                    CreatedAt = v.CreatedAt,
                    CreatedBy = v.CreatedBy,
                    ChangeDescription = v.ChangeDescription,
                    IsMajorVersion = v.IsMajorVersion
                })
                .OrderByDescending(v => v.VersionNumber)
                .ToList();

            _logger.LogInformation("Загружено {Count} версий файла: {VirtualPath}", versions.Count, virtualPath);

            return versions;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при получении версий файла: {VirtualPath}", virtualPath);
            return new List<FileVersionInfoDto>();
        }
    }

    /// <inheritdoc/>
    public async Task<byte[]> DownloadFileVersionAsync(string virtualPath, int versionNumber)
    {
        try
        {
            _logger.LogDebug("Скачивание версии {Version} файла: {VirtualPath}", versionNumber, virtualPath);

            // Unlike GetFileVersionsAsync, this throws on failure; version 3 of /docs/a b.txt is
            // requested as path=%2Fdocs%2Fa%20b.txt&version=3.
            var url = $"{VfsApiPrefix}/download?path={Uri.EscapeDataString(virtualPath)}&version={versionNumber}";

            var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            // The whole version body is buffered into memory before it is returned.
            var data = await response.Content.ReadAsByteArrayAsync();

            _logger.LogInformation("Скачана версия {Version} файла: {VirtualPath}, размер={Size} байт",
                versionNumber, virtualPath, data.Length);

            return data;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при скачивании версии {Version} файла: {VirtualPath}", versionNumber, virtualPath);
            throw new InvalidOperationException($"Не удалось скачать версию {versionNumber} файла {virtualPath}", ex);
        }
    }

    /// <summary>
    /// Комбинировать виртуальный путь с именем
    /// </summary>
    private string CombineVirtualPath(string basePath, string relativePath)
    {
        // Trimming keeps exactly one slash between the parts: / with a.txt gives /a.txt, and
        // /docs/ with a.txt gives /docs/a.txt.
        basePath = basePath.TrimEnd('/');
        return basePath == "" ? "/" + relativePath : basePath + "/" + relativePath;
    }
}
