/*
 * Wraps an IVFSDriver as a hosted service that mounts it at a configured mount point and keeps a
 * running flag in step with the driver. The constructor reads configuration and subscribes to
 * driver status changes. StartAsync optionally starts the driver and then a periodic health check.
 * The health check corrects the flag from the driver and restarts the driver if it stopped without
 * a stop request. File-change notifications reach the driver only while the flag says running, and
 * every state change is re-published through StatusChanged. StopAsync and Dispose stop the timer
 * before the driver, and Dispose also disposes the driver.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using BrameLor.Wpf.Services.VFS;

namespace BrameLor.Wpf.Services.VFS;

    /// <summary>
    /// Сервис для управления виртуальной файловой системой
    /// Интегрируется в lifecycle BrameLor как IHostedService
    /// </summary>
    public class VFSService : IVFSService, IHostedService, IDisposable
    {
        /// <summary>
        /// The service owns this driver: Dispose unsubscribes from it and disposes it.
        /// </summary>
        private readonly IVFSDriver _vfsDriver;
        private readonly IConfiguration _configuration;
        private readonly ILogger<VFSService> _logger;
        /// <summary>
        /// Comes from "VFS:MountPoint" and falls back to "B:" when the key is missing. It is fixed
        /// for the lifetime of the service.
        /// </summary>
        private readonly string _mountPoint;
        /// <summary>
        /// Gates two things: the start inside StartAsync and the automatic recovery in
        /// HealthCheckCallback. With the value false, the driver runs only after an explicit
        /// StartVFSAsync or RestartVFSAsync.
        /// </summary>
        private readonly bool _autoStartEnabled;
        /// <summary>
        /// Used as both the first delay and the period of the health timer. A value of 0 makes
        /// System.Threading.Timer fire once, immediately. A negative value other than -1 makes the
        /// Timer constructor throw when StartAsync creates it.
        /// </summary>
        private readonly int _healthCheckIntervalMs; // Интервал проверки состояния в мс
        /// <summary>
        /// Every write to _isRunning and _stopRequested in this class happens under this lock. The
        /// awaited driver calls run outside it, because an await cannot sit inside a lock block.
        /// </summary>
        private readonly object _lockObject = new();
        /// <summary>
        /// Created by StartHealthMonitoring and disposed and set to null by StopHealthMonitoring,
        /// so stopping twice is harmless.
        /// </summary>
        private System.Threading.Timer? _healthCheckTimer;
        /// <summary>
        /// Written by StartVFSAsync, StopVFSAsync, the health check and the driver's StatusChanged
        /// handler. The last two copy the driver's own IsRunning into it.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// StopVFSAsync sets this to true, and StartVFSAsync sets it back to false only when it
        /// goes on to start the driver. While it is true, HealthCheckCallback does not try to
        /// restart a stopped driver.
        /// </summary>
        private bool _stopRequested; // Остановка запрошена вызывающим кодом, автовосстановление не выполняется

        /// <summary>
        /// Raised only through OnStatusChanged, which catches and logs exceptions thrown by
        /// subscribers.
        /// </summary>
        public event EventHandler<VFSServiceStatusEventArgs>? StatusChanged;

        /// <summary>
        /// Reads the flag under the lock, so a caller on another thread sees the latest value
        /// written under that lock.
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

        public string MountPoint => _mountPoint;

        /// <summary>
        /// Requires all three dependencies and throws ArgumentNullException for any that is null.
        /// Because the driver subscription is made here, driver status events update _isRunning
        /// even before StartAsync runs.
        /// </summary>
        public VFSService(
            IVFSDriver vfsDriver,
            IConfiguration configuration,
            ILogger<VFSService> logger)
        {
            _vfsDriver = vfsDriver ?? throw new ArgumentNullException(nameof(vfsDriver));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Читаем конфигурацию
            _mountPoint = _configuration.GetValue<string>("VFS:MountPoint") ?? "B:";
            // Missing or empty keys give the default: AutoStart is true and the interval is 30000
            // ms.
            _autoStartEnabled = _configuration.GetValue<bool>("VFS:AutoStart", true);
            _healthCheckIntervalMs = _configuration.GetValue<int>("VFS:HealthCheckIntervalMs", 30000); // 30 сек по умолчанию

            _logger.LogInformation("VFSService: Инициализирован с точкой монтирования {MountPoint}, автозапуск: {AutoStart}", 
                _mountPoint, _autoStartEnabled);

            // Подписываемся на события VFS драйвера
            _vfsDriver.StatusChanged += OnVFSDriverStatusChanged;
        }

        #region IHostedService Implementation

        /// <summary>
        /// If the automatic start throws, the exception is logged and rethrown, so the health timer
        /// is never started and the host's start fails. With AutoStart off, only the timer starts.
        /// The cancellation token is not passed to the driver.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("VFSService: Запуск VFS сервиса...");

            try
            {
                // Автозапуск VFS если включен
                if (_autoStartEnabled)
                {
                    // StartVFSAsync returns without error when the service is already marked
                    // running.
                    await StartVFSAsync();
                }

                // Запускаем мониторинг состояния
                StartHealthMonitoring();

                _logger.LogInformation("VFSService: VFS сервис успешно запущен");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "VFSService: Критическая ошибка при запуске VFS сервиса");
                throw;
            }
        }

        /// <summary>
        /// Timer is disposed first so a health tick cannot restart the driver in the middle of
        /// shutdown. The decision to stop uses the driver's own IsRunning, not the service flag.
        /// Any exception is logged and not rethrown, so host shutdown carries on.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("🛑 VFSService: Начинаем остановку VFS сервиса...");

            // Only used to report the shutdown time in the final log line.
            var stopWatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // Останавливаем мониторинг
                _logger.LogDebug("🛑 VFSService: Останавливаем мониторинг состояния...");
                StopHealthMonitoring();
                _logger.LogDebug("🛑 VFSService: Мониторинг остановлен");

                // Останавливаем VFS если запущена
                if (_vfsDriver.IsRunning)
                {
                    _logger.LogInformation("🛑 VFSService: VFS драйвер запущен, останавливаем...");
                    
                    await StopVFSAsync();
                    
                    _logger.LogInformation("🛑 VFSService: VFS драйвер успешно остановлен");
                }
                else
                {
                    _logger.LogInformation("🛑 VFSService: VFS драйвер уже остановлен");
                }

                stopWatch.Stop();
                _logger.LogInformation("✅ VFSService: VFS сервис успешно остановлен за {ElapsedMs}ms", stopWatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ VFSService: Ошибка при остановке VFS сервиса");
            }
        }

        #endregion

        #region VFS Management

        /// <summary>
        /// Запускает виртуальную файловую систему
        /// </summary>
        public async Task StartVFSAsync()
        {
            // If the service is already running, the method only logs a warning and returns.
            // Otherwise it clears _stopRequested before starting, so a later unexpected stop can
            // be recovered by the health check again.
            lock (_lockObject)
            {
                if (_isRunning)
                {
                    _logger.LogWarning("VFSService: Попытка запуска уже запущенной VFS");
                    return;
                }
                _stopRequested = false;
            }

            try
            {
                _logger.LogInformation("VFSService: Запуск виртуальной файловой системы на {MountPoint}...", _mountPoint);

                // The flag is set to true only after the driver start completes. If another thread
                // calls this at the same moment, both may pass the check above before either sets
                // the flag.
                await _vfsDriver.StartAsync(_mountPoint);

                lock (_lockObject)
                {
                    _isRunning = true;
                }

                // Subscribers are notified after the flag is set, so reading IsRunning inside a
                // handler returns true.
                OnStatusChanged(new VFSServiceStatusEventArgs
                {
                    IsRunning = true,
                    MountPoint = _mountPoint,
                    Message = $"VFS успешно запущена на {_mountPoint}",
                    Timestamp = DateTime.UtcNow
                });

                _logger.LogInformation("VFSService: Виртуальная файловая система успешно запущена");
            }
            catch (Exception ex)
            {
                // On failure the flag is forced to false, subscribers get an event that carries
                // the exception, and the exception is rethrown to the caller.
                lock (_lockObject)
                {
                    _isRunning = false;
                }

                _logger.LogError(ex, "VFSService: Ошибка при запуске виртуальной файловой системы");

                OnStatusChanged(new VFSServiceStatusEventArgs
                {
                    IsRunning = false,
                    MountPoint = _mountPoint,
                    Message = $"Ошибка запуска VFS: {ex.Message}",
                    Error = ex,
                    Timestamp = DateTime.UtcNow
                });

                throw;
            }
        }

        /// <summary>
        /// Останавливает виртуальную файловую систему
        /// </summary>
        public async Task StopVFSAsync()
        {
            // _stopRequested is set before the running check, so even a stop call on an already
            // stopped service turns off auto-recovery until the next StartVFSAsync.
            lock (_lockObject)
            {
                _stopRequested = true;
                if (!_isRunning)
                {
                    _logger.LogWarning("VFSService: Попытка остановки уже остановленной VFS");
                    return;
                }
            }

            try
            {
                _logger.LogInformation("VFSService: Остановка виртуальной файловой системы...");

                // The flag becomes false only after the driver's stop completes.
                await _vfsDriver.StopAsync();

                lock (_lockObject)
                {
                    _isRunning = false;
                }

                OnStatusChanged(new VFSServiceStatusEventArgs
                {
                    IsRunning = false,
                    MountPoint = _mountPoint,
                    Message = "VFS успешно остановлена",
                    Timestamp = DateTime.UtcNow
                });

                _logger.LogInformation("VFSService: Виртуальная файловая система успешно остановлена");
            }
            catch (Exception ex)
            {
                // If the driver stop throws, _isRunning keeps its old value even though the event
                // reports false. The next health tick or driver event resets it from the driver's
                // actual state. The exception is rethrown.
                _logger.LogError(ex, "VFSService: Ошибка при остановке виртуальной файловой системы");

                OnStatusChanged(new VFSServiceStatusEventArgs
                {
                    IsRunning = false,
                    MountPoint = _mountPoint,
                    Message = $"Ошибка остановки VFS: {ex.Message}",
                    Error = ex,
                    Timestamp = DateTime.UtcNow
                });

                throw;
            }
        }

        /// <summary>
        /// Перезапускает виртуальную файловую систему
        /// </summary>
        public async Task RestartVFSAsync()
        {
            // Stops first only when the flag says running, waits 2000 ms, then starts.
            // StopVFSAsync sets _stopRequested and StartVFSAsync clears it, so after a successful
            // restart auto-recovery is enabled again. Errors are logged and rethrown.
            _logger.LogInformation("VFSService: Перезапуск виртуальной файловой системы...");

            try
            {
                if (_isRunning)
                {
                    await StopVFSAsync();
                    // Fixed 2000 ms pause between the driver stop and the next start.
                    await Task.Delay(2000); // Пауза для корректной остановки
                }

                await StartVFSAsync();

                _logger.LogInformation("VFSService: Виртуальная файловая система успешно перезапущена");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "VFSService: Ошибка при перезапуске виртуальной файловой системы");
                throw;
            }
        }

        #endregion

        #region File Operations Notifications

        /// <summary>
        /// Получить статистику VFS для диагностики
        /// </summary>
        public VFSStatistics GetVFSStatistics()
        {
            // Returns an empty VFSStatistics when the service is not running or when the driver
            // throws, so callers never receive null or an exception from here.
            if (!_isRunning)
            {
                return new VFSStatistics();
            }

            try
            {
                return _vfsDriver.GetStatistics();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "VFSService: Ошибка при получении статистики VFS");
                return new VFSStatistics();
            }
        }

        /// <summary>
        /// Уведомляет VFS о создании файла в основной системе
        /// </summary>
        public void NotifyFileCreated(string filePath, bool isDirectory, Guid? fileId = null)
        {
            // The Notify methods, RefreshDirectory and InvalidateFileCache follow one pattern.
            // When the service is not running they log a warning and drop the call. Otherwise they
            // forward the arguments unchanged to the driver and turn any driver exception into a
            // logged warning.
            try
            {
                if (!_isRunning)
                {
                    _logger.LogWarning("🔔 VFSService: Невозможно уведомить о создании файла - VFS не запущена: {FilePath}", 
                        filePath);
                    return;
                }

                _logger.LogDebug("🔔 VFSService: NotifyFileCreated: {FilePath}, isDirectory: {IsDirectory}, FileId: {FileId}", 
                    filePath, isDirectory, fileId);

                _vfsDriver.NotifyFileCreated(filePath, isDirectory, fileId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "⚠️ VFSService: Ошибка при уведомлении о создании файла: {FilePath}", filePath);
            }
        }

        /// <summary>
        /// Уведомляет VFS об удалении файла в основной системе
        /// </summary>
        public void NotifyFileDeleted(string filePath, bool isDirectory, Guid? fileId = null)
        {
            try
            {
                if (!_isRunning)
                {
                    _logger.LogWarning("🔔 VFSService: Невозможно уведомить об удалении файла - VFS не запущена: {FilePath}", 
                        filePath);
                    return;
                }

                _logger.LogDebug("🔔 VFSService: NotifyFileDeleted: {FilePath}, isDirectory: {IsDirectory}, FileId: {FileId}", 
                    filePath, isDirectory, fileId);

                _vfsDriver.NotifyFileDeleted(filePath, isDirectory, fileId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "⚠️ VFSService: Ошибка при уведомлении об удалении файла: {FilePath}", filePath);
            }
        }

        /// <summary>
        /// Уведомляет VFS об изменении названия или локации файла в основной системе
        /// </summary>
        public void NotifyFileRenamed(string oldFilePath, string newFilePath, bool isDirectory, Guid? fileId = null)
        {
            // Passes both paths to the driver as one rename rather than as a delete followed by a
            // create.
            try
            {
                if (!_isRunning)
                {
                    _logger.LogWarning("🔔 VFSService: Невозможно уведомить о переименовании - VFS не запущена: {OldPath} -> {NewPath}", 
                        oldFilePath, newFilePath);
                    return;
                }

                _logger.LogDebug("🔔 VFSService: NotifyFileRenamed: {OldPath} -> {NewPath}, isDirectory: {IsDirectory}, FileId: {FileId}", 
                    oldFilePath, newFilePath, isDirectory, fileId);

                _vfsDriver.NotifyFileRenamed(oldFilePath, newFilePath, isDirectory, fileId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "⚠️ VFSService: Ошибка при уведомлении о переименовании файла: {OldPath} -> {NewPath}", 
                    oldFilePath, newFilePath);
            }
        }

        /// <summary>
        /// Уведомляет VFS о изменении содержимого файла в основной системе
        /// </summary>
        public void NotifyFileModified(string filePath, bool isDirectory, Guid? fileId = null)
        {
            try
            {
                if (!_isRunning)
                {
                    _logger.LogWarning("🔔 VFSService: Невозможно уведомить об изменении - VFS не запущена: {FilePath}", 
                        filePath);
                    return;
                }

                _logger.LogDebug("🔔 VFSService: NotifyFileModified: {FilePath}, isDirectory: {IsDirectory}, FileId: {FileId}", 
                    filePath, isDirectory, fileId);

                _vfsDriver.NotifyFileModified(filePath, isDirectory, fileId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "⚠️ VFSService: Ошибка при уведомлении об изменении файла: {FilePath}", filePath);
            }
        }

        /// <summary>
        /// Уведомляет VFS об изменении папки в основной системе
        /// </summary>
        public void RefreshDirectory(string directoryPath = "\\")
        {
            try
            {
                if (!_isRunning)
                {
                    _logger.LogWarning("🔔 VFSService: Невозможно обновить папку - VFS не запущена: {DirectoryPath}", 
                        directoryPath);
                    return;
                }

                _logger.LogDebug("🔄 VFSService: RefreshDirectory: {DirectoryPath}", directoryPath);

                _vfsDriver.RefreshDirectory(directoryPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "⚠️ VFSService: Ошибка при обновлении папки: {DirectoryPath}", directoryPath);
            }
        }

        /// <summary>
        /// Инвалидирует кеш файла в VFS с уведомлением Explorer
        /// </summary>
        public void InvalidateFileCache(Guid fileId, string reason)
        {
            // Keyed only by the file Guid. The reason text goes to the driver and to the debug
            // log.
            try
            {
                if (!_isRunning)
                {
                    _logger.LogWarning("🗑️ VFSService: Невозможно инвалидировать кэш - VFS не запущена: FileId={FileId}", fileId);
                    return;
                }

                _logger.LogDebug("🗑️ VFSService: InvalidateFileCache: FileId={FileId}, Reason={Reason}", fileId, reason);

                _vfsDriver.InvalidateFileCache(fileId, reason);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "⚠️ VFSService: Ошибка при инвалидации кэша файла: FileId={FileId}", fileId);
            }
        }

        /// <summary>
        /// Полная инвалидация всех кешей и уведомление Explorer после длительного оффлайн периода
        /// </summary>
        public async Task InvalidateAllCachesAsync()
        {
            // Unlike the other forwarding methods, this one awaits the driver and logs a failure
            // as an error. It still does not rethrow, so the caller's task completes normally.
            try
            {
                if (!_isRunning)
                {
                    _logger.LogWarning("VFSService: Невозможно инвалидировать все кеши - VFS не запущена");
                    return;
                }

                _logger.LogWarning("VFSService: Запуск полной инвалидации всех кешей (длительный оффлайн)");

                await _vfsDriver.InvalidateAllCachesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "VFSService: Ошибка при полной инвалидации кешей");
            }
        }

        #endregion

        #region Health Monitoring

        private void StartHealthMonitoring()
        {
            _logger.LogDebug("VFSService: Запуск мониторинга состояния VFS, интервал: {IntervalMs}ms", _healthCheckIntervalMs);

            // First tick comes one full interval after start, then once per interval, on a
            // thread-pool thread. The timer does not wait for an earlier callback to finish before
            // starting the next one.
            _healthCheckTimer = new System.Threading.Timer(
                callback: HealthCheckCallback,
                state: null,
                dueTime: TimeSpan.FromMilliseconds(_healthCheckIntervalMs),
                period: TimeSpan.FromMilliseconds(_healthCheckIntervalMs));
        }

        /// <summary>
        /// Disposing the timer prevents further ticks, but a callback already running may still
        /// complete after this returns.
        /// </summary>
        private void StopHealthMonitoring()
        {
            _logger.LogDebug("🛑 VFSService: Остановка мониторинга состояния VFS");

            if (_healthCheckTimer != null)
            {
                _logger.LogDebug("🛑 VFSService: Освобождаем Timer...");
                _healthCheckTimer.Dispose();
                _healthCheckTimer = null;
                _logger.LogDebug("🛑 VFSService: Timer успешно освобожден");
            }
            else
            {
                _logger.LogDebug("🛑 VFSService: Timer уже был null");
            }
        }

        /// <summary>
        /// Declared async void, so an exception escaping it could not be observed by any caller;
        /// the outer try keeps every exception inside. For example, if the driver stopped while the
        /// service flag was true, step one sets the flag to false and raises "stopped". Then, with
        /// AutoStart on and no stop requested, RestartVFSAsync sees the flag false, skips the stop
        /// and the 2000 ms wait, and calls StartVFSAsync directly.
        /// </summary>
        private async void HealthCheckCallback(object? state)
        {
            try
            {
                var driverRunning = _vfsDriver.IsRunning;
                // Read without taking the lock, so the value can be slightly out of date. The
                // comparison below only triggers a correction and an event.
                var serviceRunning = _isRunning;

                // Проверяем согласованность состояний
                if (driverRunning != serviceRunning)
                {
                    _logger.LogWarning("VFSService: Обнаружено рассогласование состояния. Service: {ServiceRunning}, Driver: {DriverRunning}",
                        serviceRunning, driverRunning);

                    // The driver's state is taken as the true state, and the service flag is
                    // overwritten to match it.
                    lock (_lockObject)
                    {
                        _isRunning = driverRunning;
                    }

                    OnStatusChanged(new VFSServiceStatusEventArgs
                    {
                        IsRunning = driverRunning,
                        MountPoint = _mountPoint,
                        Message = driverRunning ? "VFS восстановлена" : "VFS остановлена",
                        Timestamp = DateTime.UtcNow
                    });
                }

                // Автоматическое восстановление при неожиданной остановке
                bool stopRequested;
                lock (_lockObject)
                {
                    stopRequested = _stopRequested;
                }

                // Runs on every tick while the driver stays stopped and no stop was requested. A
                // restart that keeps failing is retried once per interval, each time logged as an
                // error.
                if (_autoStartEnabled && !driverRunning && !stopRequested)
                {
                    _logger.LogWarning("VFSService: VFS неожиданно остановлена, попытка автовосстановления...");

                    try
                    {
                        // A restart failure here is logged and swallowed so the outer catch is not
                        // reached.
                        await RestartVFSAsync();
                        _logger.LogInformation("VFSService: VFS успешно восстановлена");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "VFSService: Ошибка при автовосстановлении VFS");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "VFSService: Критическая ошибка в health check");
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Runs on whatever thread the driver uses to raise its event. It copies the driver's
        /// running state into the flag and re-raises the event. When the driver gives no mount
        /// point or message, the configured mount point and a generic message are used instead.
        /// </summary>
        private void OnVFSDriverStatusChanged(object? sender, VFSStatusEventArgs e)
        {
            _logger.LogInformation("VFSService: Статус VFS драйвера изменился: {IsRunning}, {Message}",
                e.IsRunning, e.Message);

            lock (_lockObject)
            {
                _isRunning = e.IsRunning;
            }

            OnStatusChanged(new VFSServiceStatusEventArgs
            {
                IsRunning = e.IsRunning,
                MountPoint = e.MountPoint ?? _mountPoint,
                Message = e.Message ?? "Изменение статуса VFS",
                Error = e.Error,
                Timestamp = DateTime.UtcNow
            });
        }

        /// <summary>
        /// A subscriber that throws is logged as a warning. Because a multicast invocation stops at
        /// the first exception, subscribers after it in the list are not called for that event.
        /// </summary>
        private void OnStatusChanged(VFSServiceStatusEventArgs args)
        {
            try
            {
                StatusChanged?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "VFSService: Ошибка при генерации события StatusChanged");
            }
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Standard dispose pattern: cleanup runs once here, and SuppressFinalize keeps the
        /// finalizer from running afterwards.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true it stops the timer, stops a running driver synchronously, then in
        /// finally unsubscribes from and disposes the driver. It does this even if the stop threw
        /// or timed out. The _isRunning flag is not changed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _logger?.LogInformation("🗑️ VFSService: Начинаем освобождение ресурсов в Dispose()");
                
                try
                {
                    // Останавливаем мониторинг
                    _logger?.LogDebug("🗑️ VFSService: Останавливаем мониторинг...");
                    StopHealthMonitoring();

                    // Проверяем состояние драйвера и останавливаем если необходимо
                    if (_vfsDriver?.IsRunning == true)
                    {
                        _logger?.LogInformation("🗑️ VFSService: VFS драйвер все еще работает, останавливаем...");
                        
                        // Синхронная остановка с таймаутом
                        var stopTask = _vfsDriver.StopAsync();
                        // Blocks the calling thread for up to 5 seconds. A timeout is only logged,
                        // and the driver is disposed anyway in finally. If the stop task faults,
                        // Wait throws an AggregateException, which the catch below logs.
                        if (stopTask.Wait(TimeSpan.FromSeconds(5)))
                        {
                            _logger?.LogInformation("🗑️ VFSService: VFS драйвер успешно остановлен в Dispose()");
                        }
                        else
                        {
                            _logger?.LogWarning("🗑️ VFSService: Таймаут при остановке VFS драйвера в Dispose()");
                        }
                    }
                    else
                    {
                        _logger?.LogDebug("🗑️ VFSService: VFS драйвер уже остановлен");
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning(ex, "🗑️ VFSService: Ошибка при освобождении ресурсов в Dispose()");
                }
                finally
                {
                    // Отписываемся от событий и освобождаем драйвер
                    if (_vfsDriver != null)
                    {
                        _logger?.LogDebug("🗑️ VFSService: Отписываемся от событий VFS драйвера...");
                        _vfsDriver.StatusChanged -= OnVFSDriverStatusChanged;
                        
                        _logger?.LogDebug("🗑️ VFSService: Вызываем Dispose() для VFS драйвера...");
                        _vfsDriver.Dispose();
                        _logger?.LogDebug("🗑️ VFSService: VFS драйвер освобожден");
                    }
                    else
                    {
                        _logger?.LogDebug("🗑️ VFSService: VFS драйвер уже был null");
                    }
                }
                
                _logger?.LogInformation("✅ VFSService: Все ресурсы успешно освобождены в Dispose()");
            }
            else
            {
                // The finalizer path only logs; it does not touch the timer or the driver.
                _logger?.LogWarning("🗑️ VFSService: Dispose() вызван без disposing (финализатор)");
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~VFSService()
        {
            Dispose(false);
        }

        #endregion
    }

    /// <summary>
    /// Аргументы события статуса VFS сервиса
    /// </summary>
    public class VFSServiceStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Set by this class in every event it raises.
        /// </summary>
        public bool IsRunning { get; set; }
        /// <summary>
        /// Either the configured mount point or the one reported by the driver.
        /// </summary>
        public string? MountPoint { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Set only on events raised from a failed start or stop, or passed through from the
        /// driver's event; otherwise null.
        /// </summary>
        public Exception? Error { get; set; }
        /// <summary>
        /// Defaults to the creation time in UTC, though every event raised in VFSService also sets
        /// it explicitly.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }
