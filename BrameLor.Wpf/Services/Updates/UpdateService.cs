using BrameLor.Wpf.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Velopack;
using Velopack.Locators;

namespace BrameLor.Wpf.Services.Updates;

/// <summary>
/// Сервис автоматических обновлений приложения через Velopack
/// </summary>
public class UpdateService : IUpdateService, IDisposable
{
    /// <summary>
    /// Диагностический клиент для feed-preflight перед Velopack-проверкой.
    /// Статический — не конфигурируется, используется только для чтения ContentLength.
    /// </summary>
    private static readonly HttpClient DiagnosticHttp = new();

    private readonly IConfiguration _configuration;
    private readonly ILogger<UpdateService> _logger;
    private readonly IDebugConsoleService _debugConsoleService;
    private readonly ITrayIconService _trayIconService;
    private readonly IServiceProvider _serviceProvider;
    private readonly string _updateServerUrl;
    private readonly string _updateChannel;
    private readonly int _checkIntervalMinutes;
    private readonly bool _autoCheckOnStartup;
    private readonly bool _autoDownload;
    private readonly bool _autoInstallOnExit;

    private Timer? _checkTimer;
    private UpdateInfo? _updateInfo;
    private UpdateStatus _status = UpdateStatus.Idle;
    private Version? _availableVersion;
    private bool _disposed;

    /// <summary>
    /// Событие о доступном обновлении
    /// </summary>
    public event EventHandler<UpdateAvailableEventArgs>? UpdateAvailable;

    /// <summary>
    /// Событие о прогрессе скачивания
    /// </summary>
    public event EventHandler<UpdateProgressEventArgs>? DownloadProgress;

    /// <summary>
    /// Событие о скачанном обновлении
    /// </summary>
    public event EventHandler<UpdateDownloadedEventArgs>? UpdateDownloaded;

    /// <summary>
    /// Событие об ошибке обновления
    /// </summary>
    public event EventHandler<UpdateErrorEventArgs>? UpdateError;

    /// <summary>
    /// Текущая версия приложения
    /// </summary>
    public Version CurrentVersion { get; }

    /// <summary>
    /// Доступная версия обновления (null если обновления нет)
    /// </summary>
    public Version? AvailableVersion => _availableVersion;

    /// <summary>
    /// Статус процесса обновления
    /// </summary>
    public UpdateStatus Status => _status;

    public UpdateService(
        IConfiguration configuration,
        ILogger<UpdateService> logger,
        IDebugConsoleService debugConsoleService,
        ITrayIconService trayIconService,
        IServiceProvider serviceProvider)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _debugConsoleService = debugConsoleService ?? throw new ArgumentNullException(nameof(debugConsoleService));
        _trayIconService = trayIconService ?? throw new ArgumentNullException(nameof(trayIconService));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));

        // Загрузка настроек из конфигурации.
        // Сервер обновлений берём из ApiSettings:BaseUrl; если ключ не задан —
        // fallback на Updates:ServerUrl.
        var apiBase = _configuration["ApiSettings:BaseUrl"]?.TrimEnd('/');
        if (!string.IsNullOrEmpty(apiBase))
        {
            _updateServerUrl = $"{apiBase}/api/updates";
        }
        else
        {
            _updateServerUrl = _configuration["Updates:ServerUrl"]
                ?? "http://localhost:4454/api/updates";
        }

        _updateChannel = _configuration["Updates:Channel"] ?? "win";
        _checkIntervalMinutes = _configuration.GetValue("Updates:CheckIntervalMinutes", 60);
        _autoCheckOnStartup = _configuration.GetValue("Updates:AutoCheckOnStartup", true);
        _autoDownload = _configuration.GetValue("Updates:AutoDownload", true);
        _autoInstallOnExit = _configuration.GetValue("Updates:AutoInstallOnExit", true);

        // Текущая версия: сначала VelopackLocator.CurrentlyInstalledVersion,
        // затем UpdateManager.CurrentVersion, в конце — версия сборки.
        CurrentVersion = ResolveCurrentVersionSafe(_updateServerUrl);

        _logger.LogInformation(
            "UpdateService инициализирован. Версия: {Version}, Сервер: {ServerUrl}, Канал: {Channel}, Интервал проверки: {Interval} мин",
            CurrentVersion, _updateServerUrl, _updateChannel, _checkIntervalMinutes);
    }

    /// <summary>
    /// Получает текущую версию приложения из Velopack с graceful fallback:
    /// 1) VelopackLocator.CurrentlyInstalledVersion, если локатор задан.
    /// 2) UpdateManager.CurrentVersion.
    /// 3) Assembly.GetExecutingAssembly().GetName().Version — запуск без Velopack,
    ///    иначе «1.0.0.0».
    /// </summary>
    private Version ResolveCurrentVersionSafe(string updateServerUrl)
    {
        try
        {
            if (VelopackLocator.IsCurrentSet)
            {
                var nugetVersion = VelopackLocator.Current.CurrentlyInstalledVersion;
                if (nugetVersion is not null)
                {
                    return new Version(nugetVersion.Major, nugetVersion.Minor, nugetVersion.Patch);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Не удалось получить CurrentlyInstalledVersion через VelopackLocator (best-effort).");
        }

        try
        {
            var velopackOpts = new UpdateOptions { ExplicitChannel = _updateChannel };
            var mgr = new UpdateManager(updateServerUrl, velopackOpts);
            var nugetVersion = mgr.CurrentVersion;
            if (nugetVersion is not null)
            {
                return new Version(nugetVersion.Major, nugetVersion.Minor, nugetVersion.Patch);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Не удалось получить CurrentVersion через UpdateManager (best-effort).");
        }

        // This is reached when running outside a Velopack install, or when both lookups above
        // fail. The assembly version can carry a fourth component that the Velopack paths never
        // set.
        return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
    }

    /// <summary>
    /// Инициализация сервиса обновлений
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            _logger.LogInformation("Инициализация сервиса обновлений...");

            // This must run before the startup check. On a failed apply it restores
            // ReadyToInstall, and CheckForUpdatesAsync then returns early instead of downloading
            // the package again.
            var hasPendingApply = TryHydrateFailedApplyState();

            // Автоматическая проверка при старте, если включена.
            // При pending-apply после неудачной установки проверку при старте не запускаем.
            if (_autoCheckOnStartup && !hasPendingApply)
            {
                _logger.LogDebug("Автоматическая проверка обновлений при старте...");
                await CheckForUpdatesAsync();
            }

            // Настройка периодической проверки
            if (_checkIntervalMinutes > 0)
            {
                var interval = TimeSpan.FromMinutes(_checkIntervalMinutes);
                // The timer callback is async void, so exceptions thrown before
                // CheckForUpdatesAsync's own try block are not caught here. Ticks can also overlap
                // a check that is still running.
                _checkTimer = new Timer(
                    async _ => await CheckForUpdatesAsync(),
                    null,
                    interval,
                    interval);

                _logger.LogInformation(
                    "Периодическая проверка обновлений настроена: каждые {Interval} мин",
                    _checkIntervalMinutes);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка инициализации сервиса обновлений");
        }
    }

    /// <summary>
    /// Проверка наличия обновлений
    /// </summary>
    public async Task<bool> CheckForUpdatesAsync()
    {
        // Returns false after Dispose so that a timer tick already in flight does nothing.
        if (_disposed)
        {
            return false;
        }

        // Дедупликация: если скачанный пакет уже готов к установке, повторная
        // проверка не имеет смысла и привела бы к повторному скачиванию.
        if (_status == UpdateStatus.ReadyToInstall && _updateInfo is not null)
        {
            _logger.LogInformation(
                "Пакет уже готов к установке (ReadyToInstall v{Version}), повторная проверка с нуля пропущена.",
                _availableVersion);
            return true;
        }

        try
        {
            _status = UpdateStatus.Checking;
            _logger.LogDebug("Проверка обновлений на сервере: {ServerUrl}", _updateServerUrl);

            var velopackOptions = new UpdateOptions { ExplicitChannel = _updateChannel };
            var mgr = new UpdateManager(_updateServerUrl, velopackOptions);

            // Диагностика: ожидаемый feed URL releases.<channel>.json.
            var feedUrl = _updateServerUrl.TrimEnd('/') + "/releases." + _updateChannel + ".json";
            _logger.LogDebug("Velopack feed: {FeedUrl}", feedUrl);

            // Diagnostic preflight: статус и ContentLength feed-файла.
            // Любая ошибка — best-effort debug.
            try
            {
                using var preflight = await DiagnosticHttp.GetAsync(feedUrl);
                var preflightLength = preflight.Content.Headers.ContentLength;
                var lengthText = preflightLength.HasValue
                    ? preflightLength.Value.ToString()
                    : "unknown";
                _logger.LogInformation(
                    "Update feed preflight: {StatusCode} {ReasonPhrase}, ContentLength={ContentLength}",
                    (int)preflight.StatusCode, preflight.ReasonPhrase, lengthText);
            }
            catch (Exception preflightException)
            {
                _logger.LogDebug(preflightException, "Update feed preflight не удался (best-effort).");
            }

            _updateInfo = await mgr.CheckForUpdatesAsync();

            // A null result means there is nothing newer. The available version is cleared so
            // AvailableVersion does not keep a stale target.
            if (_updateInfo is null)
            {
                _status = UpdateStatus.NoUpdate;
                _availableVersion = null;
                _logger.LogDebug("Обновлений не найдено. Текущая версия: {Version}", CurrentVersion);
                return false;
            }

            // Velopack берёт дельту только если (!IsDowngrade && DeltasToTarget.Count > 0).
            // Если хоть одно условие false — будет full-пакет.
            var deltaCount = _updateInfo.DeltasToTarget?.Count() ?? 0;
            var deltaTotalSize = _updateInfo.DeltasToTarget?.Sum(d => d.Size) ?? 0;
            var fullSize = _updateInfo.TargetFullRelease.Size;
            var targetVersion = _updateInfo.TargetFullRelease.Version;

            _logger.LogInformation(
                "Delta-диагностика: TargetVersion={Target}, FullSize={FullSize:N0} байт, " +
                "DeltaCount={DeltaCount}, DeltaTotalSize={DeltaTotalSize:N0} байт, IsDowngrade={IsDowngrade}",
                targetVersion, fullSize, deltaCount, deltaTotalSize, _updateInfo.IsDowngrade);

            string resolutionReason;
            if (_updateInfo.IsDowngrade)
            {
                resolutionReason = "FULL (даунгрейд версии, дельта невозможна)";
            }
            else if (deltaCount == 0)
            {
                resolutionReason = "FULL (дельта-пакеты отсутствуют на сервере — проверьте CI/CD: vpk download перед vpk pack для генерации дельт)";
            }
            else if (deltaTotalSize >= fullSize)
            {
                resolutionReason = $"FULL (дельта {deltaTotalSize:N0} >= full {fullSize:N0} — слишком большие изменения)";
            }
            else
            {
                resolutionReason = $"DELTA ({deltaCount} пакет(ов), {deltaTotalSize:N0} байт vs full {fullSize:N0} байт, " +
                                  $"экономия {(1.0 - (double)deltaTotalSize / fullSize):P0})";
            }

            _logger.LogInformation(
                "Метод обновления {CurrentVersion} -> {TargetVersion}: {Reason}",
                CurrentVersion, targetVersion, resolutionReason);

            _debugConsoleService.AddMessage(BrameLor.Wpf.Models.DebugMessageCategory.Update,
                $"v{targetVersion}: {resolutionReason}");

            // The major, minor and patch parts are copied into System.Version, so any prerelease
            // label in the package version is dropped.
            var targetAsset = _updateInfo.TargetFullRelease;
            _availableVersion = new Version(targetAsset.Version.Major, targetAsset.Version.Minor, targetAsset.Version.Patch);
            _status = UpdateStatus.UpdateAvailable;

            var sizeBytes = targetAsset.Size;
            _logger.LogInformation(
                "Доступно обновление: {CurrentVersion} -> {NewVersion} ({Size:N0} байт)",
                CurrentVersion, _availableVersion, sizeBytes);

            UpdateAvailable?.Invoke(this, new UpdateAvailableEventArgs(
                CurrentVersion,
                _availableVersion,
                sizeBytes,
                false));

            // Автоматическое скачивание, если включено
            if (_autoDownload)
            {
                _logger.LogDebug("Автоматическое скачивание обновления...");
                await DownloadUpdateAsync();
            }

            return true;
        }
        catch (Exception ex)
        {
            _status = UpdateStatus.Error;
            _logger.LogError(ex, "Ошибка проверки обновлений");

            UpdateError?.Invoke(this, new UpdateErrorEventArgs(
                "Ошибка проверки обновлений",
                ex));

            return false;
        }
    }

    /// <summary>
    /// Скачивание обновления
    /// </summary>
    public async Task<bool> DownloadUpdateAsync()
    {
        if (_disposed)
        {
            return false;
        }

        if (_updateInfo is null)
        {
            _logger.LogWarning("Нет доступных обновлений для скачивания");
            return false;
        }

        try
        {
            _status = UpdateStatus.Downloading;
            var version = _availableVersion;

            var targetAsset = _updateInfo.TargetFullRelease;
            var deltas = _updateInfo.DeltasToTarget;
            var deltaCount = deltas?.Count() ?? 0;
            var deltaTotalSize = deltas?.Sum(d => d.Size) ?? 0;

            // This mirrors Velopack's delta rule only for logging. Velopack makes the real choice
            // itself, so the message names both options.
            if (deltaCount > 0 && deltaTotalSize < targetAsset.Size && !_updateInfo.IsDowngrade)
            {
                _logger.LogInformation(
                    "Начало скачивания обновления v{Version}. Velopack выберет: DELTA ({DeltaCount} пакет(ов), {DeltaSize:N0} байт) или FULL ({FullFile}, {FullSize:N0} байт)",
                    version, deltaCount, deltaTotalSize, targetAsset.FileName, targetAsset.Size);

                _debugConsoleService.AddMessage(BrameLor.Wpf.Models.DebugMessageCategory.Update,
                    $"Скачивание v{version} (delta: {deltaCount} пакет(ов), {deltaTotalSize:N0} байт)...");
            }
            else
            {
                _logger.LogInformation(
                    "Начало скачивания обновления v{Version}. Метод: FULL ({FullFile}, {FullSize:N0} байт). URL: {ServerUrl}",
                    version, targetAsset.FileName, targetAsset.Size, _updateServerUrl);

                _debugConsoleService.AddMessage(BrameLor.Wpf.Models.DebugMessageCategory.Update,
                    $"Скачивание v{version} (full: {targetAsset.Size:N0} байт)...");
            }

            var velopackOptions = new UpdateOptions { ExplicitChannel = _updateChannel };
            var mgr = new UpdateManager(_updateServerUrl, velopackOptions);

            var downloadStopwatch = System.Diagnostics.Stopwatch.StartNew();

            await mgr.DownloadUpdatesAsync(
                _updateInfo,
                progress =>
                {
                    var bytesTotal = _updateInfo.TargetFullRelease.Size;
                    // Progress is a percentage and is mapped onto the full package size even when
                    // deltas are downloaded. For example, 40 on 50,000,000 bytes reports
                    // 20,000,000, so the byte figures are an estimate.
                    var bytesDownloaded = (long)(bytesTotal * progress / 100.0);
                    DownloadProgress?.Invoke(this, new UpdateProgressEventArgs(progress, bytesDownloaded, bytesTotal));
                    _logger.LogTrace("Прогресс скачивания: {Progress}%", progress);
                });

            downloadStopwatch.Stop();
            var downloadSeconds = downloadStopwatch.Elapsed.TotalSeconds;
            var fullSize = targetAsset.Size;

            // Логируем, что в итоге скачалось — дельта или полный
            string downloadResult;
            if (deltaCount > 0 && deltaTotalSize < fullSize && !_updateInfo.IsDowngrade)
            {
                var deltaDetails = string.Join(", ", deltas!.Select(d => $"{d.FileName} ({d.Size:N0} байт)"));
                _logger.LogInformation(
                    "Velopack DeltasToTarget: [{DeltaDetails}]. deltaTotalSize={DeltaTotal:N0}, fullSize={FullSize:N0}",
                    deltaDetails, deltaTotalSize, fullSize);
                downloadResult = $"delta: {deltaCount} пакет(ов) ({deltaTotalSize:N0} байт) или full ({fullSize:N0} байт)";
            }
            else
            {
                downloadResult = $"full ({fullSize:N0} байт)";
            }

            _status = UpdateStatus.ReadyToInstall;
            _logger.LogInformation(
                "Обновление v{Version} скачано за {Elapsed:F1} сек. Метод: {Method}. Готово к установке.",
                version, downloadSeconds, downloadResult);

            _debugConsoleService.AddMessage(BrameLor.Wpf.Models.DebugMessageCategory.Update,
                $"v{version} скачано за {downloadSeconds:F1} сек ({downloadResult})");

            UpdateDownloaded?.Invoke(this, new UpdateDownloadedEventArgs(version!));

            return true;
        }
        catch (Exception ex)
        {
            _status = UpdateStatus.Error;
            _logger.LogError(ex, "Ошибка скачивания обновления");

            UpdateError?.Invoke(this, new UpdateErrorEventArgs(
                "Ошибка скачивания обновления",
                ex));

            return false;
        }
    }

    /// <summary>
    /// Применение обновления и перезапуск приложения
    /// </summary>
    public async Task ApplyUpdateAndRestartAsync()
    {
        if (_disposed)
        {
            return;
        }

        if (_status != UpdateStatus.ReadyToInstall || _updateInfo is null)
        {
            _logger.LogWarning("Обновление не готово к установке. Статус: {Status}", _status);
            return;
        }

        try
        {
            _logger.LogInformation("Подготовка к обновлению: очистка ресурсов перед apply (потолок 20 с)...");
            await CleanupBeforeApplyAsync(TimeSpan.FromSeconds(20));

            var targetAsset = _updateInfo.TargetFullRelease;
            var expectedVersion = targetAsset.Version?.ToString() ?? _availableVersion?.ToString() ?? "";
            // The marker is written before Update.exe starts. If the apply then fails, the next
            // launch still finds the marker with the older version installed.
            // TryHydrateFailedApplyState reads that pair as a failed install rather than as a new
            // update.
            VelopackSafePaths.WriteFailedApplyMarker(expectedVersion);
            _logger.LogInformation(
                "Записан маркер apply: {MarkerPath}, цель {Version}",
                VelopackSafePaths.GetFailedApplyMarkerPath(),
                expectedVersion);

            _logger.LogInformation("Запуск Update.exe (WaitExitThenApplyUpdates), затем Environment.Exit...");

            var velopackOptions = new UpdateOptions { ExplicitChannel = _updateChannel };
            var mgr = new UpdateManager(_updateServerUrl, velopackOptions);

            // Velopack's Update.exe waits for this process to exit before it applies the package.
            // Environment.Exit(0) follows straight after so that the wait ends. Without it the
            // installer would be blocked until the user closed the app themselves.
            mgr.WaitExitThenApplyUpdates(
                targetAsset,
                silent: false,
                restart: true,
                restartArgs: null);

            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка применения обновления");
            UpdateError?.Invoke(this, new UpdateErrorEventArgs(
                "Обновление не установлено: закройте Word/Excel/Проводник файлов и нажмите Обновить",
                ex));
        }
    }

    /// <summary>
    /// Если предыдущая установка не удалась (есть маркер apply, а скачанный пакет новее установленной версии),
    /// восстанавливаем ReadyToInstall и не предлагаем «обновление доступно».
    /// </summary>
    private bool TryHydrateFailedApplyState()
    {
        try
        {
            var velopackOptions = new UpdateOptions { ExplicitChannel = _updateChannel };
            var mgr = new UpdateManager(_updateServerUrl, velopackOptions);

            var pending = mgr.UpdatePendingRestart;
            var installed = mgr.CurrentVersion;
            // This counts as a failed apply only when all three hold: a package is pending
            // restart, the installed version is known, and the pending version is strictly newer.
            // In every other case the marker is stale and is cleared below.
            if (pending is not null && installed is not null && pending.Version > installed)
            {
                if (!VelopackSafePaths.FailedApplyMarkerExists())
                {
                    _logger.LogDebug(
                        "Локальный пакет {Pending} новее {Installed}, маркера apply нет — обычная проверка/баннер «доступно».",
                        pending.Version, installed);
                    return false;
                }

                // The UpdateInfo is rebuilt from the package already on disk, with no deltas.
                // ApplyUpdateAndRestartAsync can then install it without a fresh check or
                // download.
                _updateInfo = new UpdateInfo(pending, false, null, null);
                _availableVersion = new Version(pending.Version.Major, pending.Version.Minor, pending.Version.Patch);
                _status = UpdateStatus.ReadyToInstall;

                _logger.LogWarning(
                    "Провал предыдущего apply: установлена {Installed}, пакет {Pending} на диске. " +
                    "Авто-retry не запускаем.",
                    installed, pending.Version);

                UpdateError?.Invoke(this, new UpdateErrorEventArgs(
                    "Обновление не установлено: закройте Word/Excel/Проводник файлов и нажмите Обновить",
                    null));
                return true;
            }

            // No newer pending package means the last apply either succeeded or never ran, so the
            // marker is dropped. This runs on every startup that gets past the manager calls.
            VelopackSafePaths.ClearFailedApplyMarker();
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Гидратация pending apply (best-effort), продолжаем обычный CheckForUpdates.");
            return false;
        }
    }

    /// <summary>
    /// Each step runs in order under one shared budget. When the budget runs out, the remaining
    /// steps are skipped, but the install still goes ahead. Failures and timeouts are only logged,
    /// so a hung service cannot block an update.
    /// </summary>
    private async Task CleanupBeforeApplyAsync(TimeSpan budget)
    {
        using var cleanupCts = new CancellationTokenSource(budget);
        var token = cleanupCts.Token;

        async Task Step(string name, Func<Task> action)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // WaitAsync stops the wait at the deadline but does not cancel the action itself.
                // The action may keep running in the background.
                await action().WaitAsync(token);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Таймаут очистки перед apply ({Name}), продолжаем установку", name);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка очистки {Name} перед apply (best-effort)", name);
            }
        }

        // The tray icon is released first, so the step that never awaits cannot be skipped by an
        // earlier slow step.
        await Step("tray", () =>
        {
            _trayIconService.Dispose();
            return Task.CompletedTask;
        });

        await Step("vfs-locks", async () =>
        {
            var vfsDriver = _serviceProvider.GetService<VFS.IVFSDriver>();
            if (vfsDriver is not null)
            {
                await vfsDriver.ReleaseAllServerLocksAsync();
            }

            var vfsFileHandler = _serviceProvider.GetService<VFS.IFileSystemHandler>();
            if (vfsFileHandler is not null)
            {
                await vfsFileHandler.UnlockAllServerLocksForCurrentUserAsync();
            }
        });

        await Step("signalr", async () =>
        {
            var signalR = _serviceProvider.GetService<SignalR.SignalRService>();
            if (signalR is not null)
            {
                await signalR.StopAsync();
            }
        });

        await Step("imap", async () =>
        {
            var mailService = _serviceProvider.GetService<Mail.IImapMailService>();
            if (mailService is not null)
            {
                await mailService.DisposeAsync();
            }
        });

        // The VFS is unmounted only after its server locks are released in the vfs-locks step. The
        // unmount would drop the driver those calls go through.
        await Step("vfs-unmount", async () =>
        {
            var vfsService = _serviceProvider.GetService<VFS.VFSService>();
            if (vfsService is not null && vfsService.IsRunning)
            {
                await vfsService.StopVFSAsync();
            }
        });

        await Step("webview2", () =>
        {
            WebView2HostCleanup.TryDisposeRegistered();
            return Task.CompletedTask;
        });

        await Step("host-stop", async () =>
        {
            var host = _serviceProvider.GetService<Microsoft.Extensions.Hosting.IHost>();
            if (host is not null)
            {
                // The host gets its own 5 s limit inside the overall budget. For example, if 17 s
                // are already used, the outer token cuts this wait at 3 s.
                await host.StopAsync(TimeSpan.FromSeconds(5));
            }
        });

        // The working directory is changed last so that earlier steps still see the original one.
        // It is left unchanged when VelopackSafePaths reports the target directory as unsafe.
        await Step("cwd", () =>
        {
            var safeDir = VelopackSafePaths.GetApplyWorkingDirectory();
            if (VelopackSafePaths.IsUnsafeApplyWorkingDirectory(safeDir))
            {
                _logger.LogWarning("Apply WorkingDirectory небезопасен ({Path}), CWD не меняем", safeDir);
                return Task.CompletedTask;
            }

            Directory.SetCurrentDirectory(safeDir);
            _logger.LogInformation("CWD перед apply: {WorkingDirectory}", safeDir);
            return Task.CompletedTask;
        });

        if (token.IsCancellationRequested)
        {
            _logger.LogWarning("Очистка перед apply превысила {Seconds} с — всё равно запускаем Update.exe",
                (int)budget.TotalSeconds);
        }
    }

    /// <summary>
    /// Освобождение ресурсов
    /// </summary>
    public void Dispose()
    {
        // Dispose only stops the timer. Cleanup of the other services happens solely in
        // CleanupBeforeApplyAsync.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _checkTimer?.Dispose();
        _checkTimer = null;

        _logger.LogDebug("UpdateService disposed");
    }
}
