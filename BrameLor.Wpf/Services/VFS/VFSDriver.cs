/*
 * Mounts a WinFsp file system on a drive letter. It builds a VFSOperations instance over the
 * injected handler, cache and sync services and hands it to a FileSystemHost, then tracks running
 * state, mount point and uptime under one lock. StartAsync creates and mounts both objects,
 * StopAsync unmounts them and disposes them in its finally block, and Dispose calls StopAsync when
 * still running. The notify, refresh, invalidation and lock-release methods forward to the current
 * VFSOperations only while the system is running, and they log and swallow failures. A handler
 * subscribed in the constructor counts completed file operations into shared statistics, which
 * GetStatistics copies out.
 */
using System.Diagnostics;
using Fsp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.Services.VFS;

public class VFSDriver : IVFSDriver, IDisposable
{
    /// <summary>
    /// Guards _isRunning, _mountPoint, _statistics and the uptime stopwatch. The forwarding methods
    /// also hold it while they read and call _vfsOperations.
    /// </summary>
    private readonly object _lockObject = new();
    private readonly IFileSystemHandler _fileSystemHandler;
    /// <summary>
    /// Read by GetVolumeParameters for the volume label, sector sizes and creation time.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly ILogger<VFSDriver> _logger;
    /// <summary>
    /// Creates a separate typed logger for each VFSOperations instance built on start.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly IHierarchicalCacheService _cacheService;
    /// <summary>
    /// Passed into VFSOperations, and also used for the background benchmark that runs after each
    /// successful mount.
    /// </summary>
    private readonly IAdaptiveSyncStrategy _syncStrategy;
    /// <summary>
    /// The three time-tracking services are optional and may be null. They are handed to
    /// VFSOperations unchanged.
    /// </summary>
    private readonly Services.TimeTracking.IVfsFileActivityTracker? _vfsActivityTracker;
    private readonly Services.TimeTracking.ITaskWeakFileAssociationTracker? _weakFileTracker;
    private readonly Services.TimeTracking.IVfsProjectResolver? _vfsProjectResolver;
    /// <summary>
    /// Running counters updated by OnFileOperationCompleted. GetStatistics returns a new copy, so
    /// callers never hold a reference to this instance.
    /// </summary>
    private VFSStatistics _statistics = new();
    /// <summary>
    /// Created by StartAsync. StopAsync and CleanupAsync set it back to null, so it is null before
    /// the first start and after a stop.
    /// </summary>
    private FileSystemHost? _fileSystemHost;
    private VFSOperations? _vfsOperations;
    private bool _isRunning;
    /// <summary>
    /// Holds the mount point reported back by the host after mounting, not the raw argument passed
    /// to StartAsync.
    /// </summary>
    private string? _mountPoint;
    /// <summary>
    /// Started on each successful mount and stopped on stop, without a reset, so Elapsed adds up
    /// across repeated start and stop cycles.
    /// </summary>
    private readonly Stopwatch _uptimeStopwatch = new();

    public event EventHandler<VFSStatusEventArgs>? StatusChanged;

    /// <summary>
    /// Read under the lock so callers on other threads see the value written by StartAsync or
    /// StopAsync.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (_lockObject)
            {
                return _isRunning;
            }
        }
    }

    public string? MountPoint
    {
        get
        {
            lock (_lockObject)
            {
                return _mountPoint;
            }
        }
    }

    public IFileSystemHandler FileSystemHandler => _fileSystemHandler;

    /// <summary>
    /// The first six dependencies are required and throw ArgumentNullException when null. The
    /// constructor also subscribes to FileOperationCompleted, so operations are counted from
    /// construction on, not only while mounted.
    /// </summary>
    public VFSDriver(
        IFileSystemHandler fileSystemHandler,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ILogger<VFSDriver> logger,
        ILoggerFactory loggerFactory,
        IHierarchicalCacheService cacheService,
        IAdaptiveSyncStrategy syncStrategy,
        Services.TimeTracking.IVfsFileActivityTracker? vfsActivityTracker = null,
        Services.TimeTracking.ITaskWeakFileAssociationTracker? weakFileTracker = null,
        Services.TimeTracking.IVfsProjectResolver? vfsProjectResolver = null)
    {
    _fileSystemHandler = fileSystemHandler ?? throw new ArgumentNullException(nameof(fileSystemHandler));
    _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _cacheService = cacheService ?? throw new ArgumentNullException(nameof(cacheService));
        _syncStrategy = syncStrategy ?? throw new ArgumentNullException(nameof(syncStrategy));
        _vfsActivityTracker = vfsActivityTracker;
        _weakFileTracker = weakFileTracker;
        _vfsProjectResolver = vfsProjectResolver;

        _logger.LogInformation("VFSDriver: Инициализирован виртуальный файловый драйвер BrameLor VFS");
        // Подписываемся на события файловой системы для отправки через .NET событий
        _fileSystemHandler.FileOperationCompleted += OnFileOperationCompleted;
    }

    /// <summary>
    /// Запуск виртуальной файловой системы
    /// </summary>
    /// <param name="mountPoint">Точка монтирования (диск, например "B:")</param>
    public async Task StartAsync(string mountPoint = "B:")
    {
        // Validation happens before the try, so an empty or whitespace mount point throws without
        // running the cleanup path.
        if (string.IsNullOrWhiteSpace(mountPoint))
            throw new ArgumentException("Mount point не может быть пустым", nameof(mountPoint));

        // A second call while mounted only logs a warning and returns. Nothing is remounted and no
        // exception is raised.
        lock (_lockObject)
        {
            if (_isRunning)
            {
                _logger.LogWarning("VFSDriver: Попытка запуска уже запущенной VFS");
                return;
            }
        }

        try
        {
            _logger.LogInformation(
                "VFSDriver: Запуск виртуальной файловой системы на {MountPoint}",
                mountPoint);
            // These checks throw inside the try, so the catch below logs the error, runs StopAsync
            // and CleanupAsync, and rethrows the specific exception. The cast of the handler to
            // the concrete FileSystemHandler type below throws there too if another implementation
            // was injected.
            if (!WinFspPresenceDetector.IsInstalledOnThisMachine())
            {
                throw new WinFspNotInstalledException();
            }

            if (WinFspPresenceDetector.IsMountPointBusy(mountPoint, null))
            {
                throw new VfsMountPointBusyException(mountPoint);
            }

            // Создаем VFSOperations
            _vfsOperations = new VFSOperations(
                _loggerFactory.CreateLogger<VFSOperations>(),
                (FileSystemHandler)_fileSystemHandler,
                _cacheService,
                _syncStrategy,
                _vfsActivityTracker,
                _weakFileTracker,
                _vfsProjectResolver);

            // Создаем WinFsp файловую систему
            _fileSystemHost = new FileSystemHost(_vfsOperations);

            // Монтируем файловую систему
            var result = _fileSystemHost.Mount(mountPoint, null, false, 0);

            // A negative result from Mount is treated as failure. Throwing here sends control to
            // the catch block, which disposes the operations and host just created.
            if (result < 0)
            {
                throw new InvalidOperationException($"Failed to mount VFS on {mountPoint}, error code: {result}");
            }

            // Running state is set only after a successful mount, so the notify methods cannot
            // reach a host that failed to mount.
            lock (_lockObject)
            {
                _isRunning = true;
                _mountPoint = _fileSystemHost.MountPoint();
                _uptimeStopwatch.Start();
            }

            // Raised outside the lock. OnStatusChanged catches subscriber exceptions, so a failing
            // handler cannot make a good start look failed.
            OnStatusChanged(new VFSStatusEventArgs
            {
                IsRunning = true,
                MountPoint = _mountPoint
            });

            _logger.LogInformation(
                "VFSDriver: Виртуальная файловая система успешно запущена на {MountPoint}",
                _mountPoint);

            // 🚀 FIRE-AND-FORGET: Запускаем delta-патчинг бенчмарк в фоне
            _ = Task.Run(async () =>
            {
                // The benchmark runs on a thread-pool task that is never awaited, so StartAsync
                // returns as soon as the drive is mounted. Its exceptions can only surface here,
                // where they are logged as warnings.
                try
                {
                    await _syncStrategy.BenchmarkDeltaPatchingAsync(default);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "VFSDriver: Ошибка бенчмарка T(S)");
                }
            });
        }
        catch (Exception ex)
        {
            // When the failure came before _isRunning was set, StopAsync returns at once without
            // disposing anything. CleanupAsync then releases the partly built objects before the
            // original exception is rethrown.
            _logger.LogError(ex, "VFSDriver: Ошибка при запуске виртуальной файловой системы");

            // Пытаемся очистить ресурсы в случае ошибки
            await StopAsync();
            await CleanupAsync();
            throw;
        }
    }

    /// <summary>
    /// Остановка виртуальной файловой системы
    /// </summary>
    public async Task StopAsync()
    {
        _logger.LogInformation("🔌 VFSDriver: Начинаем остановку виртуальной файловой системы...");
        var stopwatch = Stopwatch.StartNew();

        // Stopping when not running returns before the try, so the finally block does not run and
        // nothing is disposed.
        lock (_lockObject)
        {
            if (!_isRunning)
            {
                _logger.LogWarning("⚠️ VFSDriver: Попытка остановки уже остановленной VFS");
                return;
            }
        }

        try
        {
            _logger.LogInformation("🔌 VFSDriver: Остановка виртуальной файловой системы");

            _logger.LogDebug("🔌 VFSDriver: Вызываем Unmount()...");
            // If Unmount throws, the flags below keep their running values while the finally block
            // still disposes both objects and the exception is rethrown.
            _fileSystemHost?.Unmount();
            _logger.LogDebug("🔌 VFSDriver: Unmount() завершен");

            lock (_lockObject)
            {
                _isRunning = false;
                _mountPoint = null;
                _uptimeStopwatch.Stop();
                _logger.LogDebug("🔌 VFSDriver: Состояние обновлено (IsRunning=false)");
            }

            // Raised after the state change and outside the lock, so subscribers that read
            // IsRunning see false.
            OnStatusChanged(new VFSStatusEventArgs
            {
                IsRunning = false,
                MountPoint = null
            });

            _logger.LogInformation("✅ VFSDriver: Виртуальная файловая система успешно остановлена");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ VFSDriver: Ошибка при остановке виртуальной файловой системы");
            throw;
        }
        finally
        {
            // Очищаем ресурсы
            _logger.LogDebug("🔌 VFSDriver: Освобождаем ресурсы VFSOperations...");
            // Operations are disposed before the host. Both references are cleared so that a later
            // StartAsync builds fresh instances and Dispose does not dispose them again.
            _vfsOperations?.Dispose();
            _vfsOperations = null;

            _logger.LogDebug("🔌 VFSDriver: Освобождаем ресурсы FileSystemHost...");
            _fileSystemHost?.Dispose();
            _fileSystemHost = null;

            stopwatch.Stop();
            // The elapsed time covers unmount and disposal together, measured from the start of
            // the call.
            _logger.LogInformation("✅ VFSDriver: Все ресурсы освобождены за {ElapsedMs}ms", stopwatch.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Получение статистики виртуальной файловой системы
    /// </summary>
    /// <returns>Статистика операций VFS</returns>
    public VFSStatistics GetStatistics()
    {
        lock (_lockObject)
        {
            // Uptime is refreshed from the stopwatch on every call, so it reports total mounted
            // time up to the moment of the call.
            _statistics.Uptime = _uptimeStopwatch.Elapsed;

            _statistics.AverageOperationTimeMs =
                _statistics.TotalOperations > 0
                    ? (double)_statistics.TotalBytesTransferred / _statistics.TotalOperations / 1000
                    : 0;

            // The copy is taken field by field while the lock is held, so callers get a consistent
            // snapshot that later event updates do not change.
            return new VFSStatistics
            {
                ActiveOperations = _statistics.ActiveOperations,
                TotalOperations = _statistics.TotalOperations,
                ReadOperations = _statistics.ReadOperations,
                WriteOperations = _statistics.WriteOperations,
                CreateOperations = _statistics.CreateOperations,
                DeleteOperations = _statistics.DeleteOperations,
                TotalBytesTransferred = _statistics.TotalBytesTransferred,
                Uptime = _statistics.Uptime,
                AverageOperationTimeMs = _statistics.AverageOperationTimeMs
            };
        }
    }

    /// <summary>
    /// Уведомление VFS о создании нового файла/папки
    /// напрямую вызывает соответствующий метод в VFSOperations
    /// </summary>
    public void NotifyFileCreated(string filePath, bool isDirectory, Guid? fileId = null)
    {
        // This forwarding pattern is shared with the methods below. Under the lock, it skips with
        // a warning when not running; otherwise it calls VFSOperations while still holding the
        // lock. Exceptions are logged as warnings and not rethrown, so the caller cannot tell that
        // a notification failed.
        try
        {
            lock (_lockObject)
            {
                if (!_isRunning || _vfsOperations == null)
                {
                    _logger.LogWarning("🔔 VFSDriver: Невозможно уведомить - VFS не запущена");
                    return;
                }

                _logger.LogDebug("🔔 VFSDriver: NotifyFileCreated: {FilePath}, isDirectory: {IsDirectory}, FileId: {FileId}",
                    filePath, isDirectory, fileId);

                // Напрямую уведомляем VFSOperations
                _vfsOperations.NotifyFileCreated(filePath, isDirectory, fileId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "⚠️ VFSDriver: Ошибка при уведомлении о создании файла: {FilePath}", filePath);
        }
    }

    /// <summary>
    /// Уведомление VFS об удалении файла/папки
    /// напрямую вызывает соответствующий метод в VFSOperations
    /// </summary>
    public void NotifyFileDeleted(string filePath, bool isDirectory, Guid? fileId = null)
    {
        // The lock is held for the whole VFSOperations call. Notifications from different threads
        // therefore run one at a time and also delay IsRunning, MountPoint and the statistics
        // handler until they return.
        try
        {
            lock (_lockObject)
            {
                if (!_isRunning || _vfsOperations == null)
                {
                    _logger.LogWarning("🔔 VFSDriver: Невозможно уведомить - VFS не запущена");
                    return;
                }

                _logger.LogDebug("🔔 VFSDriver: NotifyFileDeleted: {FilePath}, isDirectory: {IsDirectory}, FileId: {FileId}",
                    filePath, isDirectory, fileId);

                // Напрямую уведомляем VFSOperations
                _vfsOperations.NotifyFileDeleted(filePath, isDirectory, fileId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "⚠️ VFSDriver: Ошибка при уведомлении об удалении файла: {FilePath}", filePath);
        }
    }

    /// <summary>
    /// Уведомление VFS о переименовании файла/папки
    /// напрямую вызывает соответствующий метод в VFSOperations
    /// </summary>
    public void NotifyFileRenamed(string oldFilePath, string newFilePath, bool isDirectory, Guid? fileId = null)
    {
        // Both paths, the directory flag and the optional id go through unchanged. No path
        // checking or normalization happens at this level.
        try
        {
            lock (_lockObject)
            {
                if (!_isRunning || _vfsOperations == null)
                {
                    _logger.LogWarning("🔔 VFSDriver: Невозможно уведомить - VFS не запущена");
                    return;
                }

                _logger.LogDebug("🔔 VFSDriver: NotifyFileRenamed: {OldPath} -> {NewPath}, isDirectory: {IsDirectory}, FileId: {FileId}",
                    oldFilePath, newFilePath, isDirectory, fileId);

                // Напрямую уведомляем VFSOperations
                _vfsOperations.NotifyFileRenamed(oldFilePath, newFilePath, isDirectory, fileId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "⚠️ VFSDriver: Ошибка при уведомлении о переименовании файла: {OldPath} -> {NewPath}", oldFilePath, newFilePath);
        }
    }

    /// <summary>
    /// Уведомление VFS об изменении файла
    /// напрямую вызывает соответствующий метод в VFSOperations
    /// </summary>
    public void NotifyFileModified(string filePath, bool isDirectory, Guid? fileId = null)
    {
        // A modification reported while the system is stopped is dropped with only a warning.
        // Nothing is queued for a later start.
        try
        {
            lock (_lockObject)
            {
                if (!_isRunning || _vfsOperations == null)
                {
                    _logger.LogWarning("🔔 VFSDriver: Невозможно уведомить - VFS не запущена");
                    return;
                }

                _logger.LogDebug("🔔 VFSDriver: NotifyFileModified: {FilePath}, isDirectory: {IsDirectory}, FileId: {FileId}",
                    filePath, isDirectory, fileId);

                // Напрямую уведомляем VFSOperations
                _vfsOperations.NotifyFileModified(filePath, isDirectory, fileId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "⚠️ VFSDriver: Ошибка при уведомлении об изменении файла: {FilePath}", filePath);
        }
    }

    /// <summary>
    /// Явно обновить папку и оповестить проводник Windows
    /// используется клиентом после успешной синхронизации на сервер
    /// </summary>
    /// <param name="directoryPath">Путь к папке для обновления (например, "\ПРОЕКТ 123")</param>
    public void RefreshDirectory(string directoryPath = "\\")
    {
        // Called with no argument, it passes a path consisting of a single backslash.
        try
        {
            lock (_lockObject)
            {
                if (!_isRunning || _vfsOperations == null)
                {
                    _logger.LogWarning("🔔 VFSDriver: Невозможно обновить папку - VFS не запущена");
                    return;
                }

                _logger.LogDebug("🔄 VFSDriver: RefreshDirectory: {DirectoryPath}", directoryPath);

                // Напрямую обновляем папку в VFSOperations
                _vfsOperations.RefreshDirectory(directoryPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "⚠️ VFSDriver: Ошибка при обновлении папки: {DirectoryPath}", directoryPath);
        }
    }

    /// <summary>
    /// 4.7 Инвалидация кеша для конкретного файла в VFS
    /// Удаляет кеш и перезагружает файл с сервера при следующем доступе
    /// </summary>
    /// <param name="fileId">ID файла для инвалидации</param>
    /// <param name="reason">Причина инвалидации для логирования</param>
    public void InvalidateFileCache(Guid fileId, string reason)
    {
        // The reason is only logged here and passed on. The id is not checked, so any Guid,
        // including an empty one, is forwarded as is.
        try
        {
            lock (_lockObject)
            {
                if (!_isRunning || _vfsOperations == null)
                {
                    _logger.LogWarning("🗑️ VFSDriver: Невозможно инвалидировать кэш - VFS не запущена");
                    return;
                }

                _logger.LogDebug("🗑️ VFSDriver: InvalidateFileCache: FileId={FileId}, Reason={Reason}",
                    fileId, reason);

                _vfsOperations.InvalidateFileCache(fileId, reason);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "⚠️ VFSDriver: Ошибка при инвалидации кэша файла: FileId={FileId}", fileId);
        }
    }

    /// <summary>
    ///  КРИТИЧНО: Полная инвалидация всех кешей IHierarchicalCacheService при rollback
    /// </summary>
    public async Task InvalidateAllCachesAsync()
    {
        try
        {
            // The reference is copied under the lock and awaited after the lock is released,
            // because a lock statement cannot contain an await. The local copy stays non-null even
            // if StopAsync clears the field during the await.
            VFSOperations? vfsOps;
            lock (_lockObject)
            {
                if (!_isRunning || _vfsOperations == null)
                {
                    _logger.LogWarning("VFSDriver: Невозможно инвалидировать все кеши - VFS не запущена");
                    return;
                }
                vfsOps = _vfsOperations;
            }

            _logger.LogWarning("VFSDriver: Запуск полной инвалидации всех кешей");

            await vfsOps.InvalidateAllCachesAsync();
        }
        catch (Exception ex)
        {
            // Failures are logged at error level and swallowed, so an awaiting caller always sees
            // successful completion.
            _logger.LogError(ex, "VFSDriver: Ошибка при полной инвалидации кешей");
            // Не пробрасываем - rollback должен продолжиться
        }
    }

    /// <summary>
    /// Снять все блокировки файлов на сервере (при выключении приложения)
    /// </summary>
    public async Task ReleaseAllServerLocksAsync()
    {
        try
        {
            VFSOperations? vfsOps;
            lock (_lockObject)
            {
                // Unlike the other forwarding methods, the not-running case is logged at debug
                // level instead of as a warning.
                if (!_isRunning || _vfsOperations == null)
                {
                    _logger.LogDebug("VFSDriver: Невозможно снять блокировки - VFS не запущена");
                    return;
                }
                vfsOps = _vfsOperations;
            }

            await vfsOps.ReleaseAllServerLocksAsync();
        }
        catch (Exception ex)
        {
            // As with full cache invalidation, the exception is logged and swallowed, so the
            // awaiting caller continues.
            _logger.LogError(ex, "VFSDriver: Ошибка при снятии серверных блокировок");
            // Не пробрасываем - shutdown должен продолжиться
        }
    }

    /// <summary>
    /// Получение параметров тома для VFS
    /// </summary>
    private string[] GetVolumeParameters(string mountPoint)
    {
        // Missing keys fall back to the label BrameLor, 4096-byte sectors, 8 sectors per
        // allocation unit and creation time 0. With those defaults an allocation unit is 4096 × 8
        // = 32768 bytes.
        var volumeLabel = _configuration.GetValue<string>("VFS:VolumeLabel") ?? "BrameLor";
        var sectorSize = _configuration.GetValue<uint>("VFS:SectorSize", 4096u);
        var sectorsPerAllocationUnit = _configuration.GetValue<uint>("VFS:SectorsPerAllocationUnit", 8u);
        var volumeCreationTime = _configuration.GetValue<ulong>("VFS:VolumeCreationTime", 0UL);

        // Базовые параметры WinFsp
        return new[]
        {
            "-t", mountPoint,                // Устройство/точка монтирования
            "-l", volumeLabel,               // Метка тома
            "-s", sectorSize.ToString(),     // Размер сектора в байтах
            "-u", sectorsPerAllocationUnit.ToString(), // Количество секторов на единицу выделения
            "-v", volumeCreationTime.ToString(), // Время создания тома (0 = текущее время)
            "-F", "NTFS",                    // Имитация файловой системы NTFS для лучшей совместимости
            "-i"                             // Использовать отдельный процесс проверки на вирусы
        };
    }

    /// <summary>
    /// Обработчик завершения файловой операции
    /// </summary>
    private void OnFileOperationCompleted(object? sender, FileOperationEventArgs e)
    {
        // Runs on whichever thread raises the event. Every completed operation adds to
        // TotalOperations, failed ones included. Only the four listed types have their own
        // counters; any other type falls through the switch unchanged.
        lock (_lockObject)
        {
            _statistics.TotalOperations++;

            switch (e.OperationType)
            {
                case FileOperationType.Read:
                    _statistics.ReadOperations++;
                    break;
                case FileOperationType.Write:
                    _statistics.WriteOperations++;
                    break;
                case FileOperationType.Create:
                    _statistics.CreateOperations++;
                    break;
                case FileOperationType.Delete:
                    _statistics.DeleteOperations++;
                    break;
            }

            // Обновляем статистику переданных байтов
            if (e.Success)
            {
                _statistics.TotalBytesTransferred += e.Duration.Milliseconds;
            }
        }

        // Logged after leaving the lock, using the full TotalMilliseconds of the duration.
        _logger.LogDebug(
            "VFSDriver: {OperationType} операция на {VirtualPath} завершена за {Duration}ms. Успех: {Success}",
            e.OperationType,
            e.VirtualPath,
            e.Duration.TotalMilliseconds,
            e.Success);
    }

    /// <summary>
    /// Генерация события изменения статуса
    /// </summary>
    private void OnStatusChanged(VFSStatusEventArgs args)
    {
        try
        {
            // Subscriber exceptions are logged and swallowed. With a multicast delegate, a
            // throwing subscriber prevents the subscribers after it from being called.
            StatusChanged?.Invoke(this, args);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "VFSDriver: Ошибка при генерации события StatusChanged");
        }
    }

    /// <summary>
    /// Асинхронная очистка ресурсов VFS
    /// </summary>
    private async Task CleanupAsync()
    {
        // Disposal runs on a thread-pool task, operations first and then the host. Both references
        // are nulled and _mountPoint is cleared under the lock, while _isRunning and the stopwatch
        // are left as they are. Errors are logged as warnings so they do not replace the exception
        // that StartAsync rethrows.
        await Task.Run(() =>
        {
            try
            {
                // Освобождаем VFSOperations
                _vfsOperations?.Dispose();
                _vfsOperations = null;

                // Освобождаем WinFsp ресурсы 
                _fileSystemHost?.Dispose();
                _fileSystemHost = null;

                lock (_lockObject)
                {
                    _mountPoint = null;
                }

                _logger.LogDebug("VFSDriver: Ресурсы VFS успешно очищены");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "VFSDriver: Предупреждение при очистке ресурсов VFS");
            }
        });
    }

    public void Dispose()
    {
        // Standard dispose pattern: the managed cleanup runs here, and the finalizer is suppressed
        // because nothing is left for it to do.
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the disposing path does any work. The finalizer passes false, so nothing managed is
    /// touched from the finalizer thread.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                // Blocks on StopAsync for at most 5000 ms. On timeout, Wait returns false and
                // disposal continues while the stop may still be running.
                if (_isRunning)
                {
                    // Синхронно останавливаем VFS при освобождении ресурсов
                    // ВАЖНО: StopAsync уже освобождает ресурсы, поэтому не вызываем Cleanup после
                    StopAsync().Wait(5000); // Таймаут 5 секунд
                }
            }
            catch (Exception ex)
            {
                // Wait wraps a StopAsync exception in an AggregateException, which lands here. It
                // is only logged, so Dispose itself does not throw.
                _logger?.LogWarning(ex, "VFSDriver: Ошибка при остановке VFS в Dispose()");
                // Ошибка остановки уже обработана в StopAsync
            }
            finally
            {
                // Отписываемся от событий
                _fileSystemHandler.FileOperationCompleted -= OnFileOperationCompleted;

                // Для случая если StopAsync не вызван или завершился с ошибкой
                _vfsOperations?.Dispose();
                // After a completed StopAsync both references are already null and these calls do
                // nothing. They only release objects left behind by a stop that failed or timed
                // out.
                _fileSystemHost?.Dispose();
                // Stopping the stopwatch is harmless when it is already stopped, so this line is
                // safe after a normal StopAsync as well.
                _uptimeStopwatch.Stop();
            }
        }
    }

    /// <summary>
    /// Calls Dispose with false, which does nothing, so the finalizer never touches the host or
    /// operations.
    /// </summary>
    ~VFSDriver()
    {
        Dispose(false);
    }
}
