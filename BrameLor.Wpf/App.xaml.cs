/*
 * Runs the WPF client as a single instance and builds its dependency-injection host, then drives
 * start-up and shutdown around that host. The constructor takes a named mutex. A second process
 * sends "restore" over a named pipe to the first one and exits, while the first one keeps a pipe
 * listener that brings its window back. The first process then picks the config folder (the
 * project tree in development, otherwise the exe folder), layers bundled, user and environment
 * settings, configures Serilog and builds the host from ConfigureServices. OnStartup starts the
 * host, shows MainWindow and tries a stored-token sign-in. OnExit releases locks and connections
 * through WaitOnExit before it stops the host, the pipe and the mutex.
 */
using System.Windows;
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;
using MaterialDesignThemes.Wpf;
using BrameLor.Wpf.Services.Logging;

namespace BrameLor.Wpf;

/// <summary>
/// Главный класс WPF приложения
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Set only inside the constructor's try block. A second instance ends the process before
    /// reaching it, and a failed build rethrows, so OnStartup and OnExit can rely on it being set.
    /// </summary>
    private readonly IHost _host;

    /// <summary>
    /// Проверка, запущен ли уже экземпляр приложения (Mutex)
    /// </summary>
    private static System.Threading.Mutex? _singleInstanceMutex;

    /// <summary>
    /// Имя Mutex для проверки единственного экземпляра
    /// </summary>
    private const string MutexName = "Global\\BrameLor_WPF_SingleInstance_F7A3B2C1";

    /// <summary>
    /// Имя Named Pipe для обмена сообщениями между экземплярами
    /// </summary>
    private const string PipeName = "BrameLor_WPF_SingleInstance_Pipe_F7A3B2C1";

    /// <summary>
    /// CancellationTokenSource для Named Pipe Server
    /// </summary>
    private System.Threading.CancellationTokenSource? _pipeServerCts;

    /// <summary>
    /// Filled by the constructor before the host is built, because ConfigureServices runs during
    /// that build and passes this path to LogFileProvider. If this order changed, the provider
    /// would receive the empty default instead of the Serilog file path.
    /// </summary>
    private string _logFilePath = "";

    /// <summary>
    /// Конфигурация приложения
    /// </summary>
    public static IConfiguration? Configuration { get; private set; }

    /// <summary>
    /// IServiceProvider для доступа из других частей приложения
    /// </summary>
    public IServiceProvider Services => _host.Services;

    /// <summary>
    /// The setup runs in a fixed order: update hook, single-instance check, pipe server, config
    /// folder, user-config migration, configuration, DPAPI URL override, log path, Serilog, then
    /// the host. Each step feeds later ones. Configuration must exist before Serilog reads it and
    /// before ConfigureServices reads ApiSettings:BaseUrl during the host build.
    /// </summary>
    public App()
    {
        // Инициализация Velopack (обязательно должна быть первой строкой в конструкторе)
        try
        {
            // Running the update hook before the mutex and any window setup keeps its work ahead
            // of the rest of start-up. Any exception it throws is dropped, so start-up goes on
            // without it.
            Velopack.VelopackApp.Build()
                .OnFirstRun(version => 
                {
                    // Здесь можно выполнить первоначальную настройку при первом запуске новой версии
                })
                .Run();
        }
        catch (System.Exception)
        {
            // Если Velopack не инициализирован (например, при запуске из IDE), просто игнорируем ошибку
        }

        // Проверяем, запущен ли уже экземпляр приложения
        bool isNewInstance;
        // With initiallyOwned set to true, the first process owns the mutex from here until OnExit
        // releases it. isNewInstance comes back false when another process already created a mutex
        // with this name. The Global\ prefix puts the name in the machine-wide namespace, so
        // instances in other sessions count too.
        _singleInstanceMutex = new System.Threading.Mutex(true, MutexName, out isNewInstance);

        // A second copy never starts the pipe server, never reads configuration and never builds
        // the host. Its only work is the restore signal.
        if (!isNewInstance)
        {
            // Приложение уже запущено - отправляем сигнал восстановления и закрываемся
            SendRestoreCommandViaPipe();
            // Exit code 0 makes the second launch end as a normal exit. By this point
            // SendRestoreCommandViaPipe has already waited up to two seconds for the first
            // instance to accept the message.
            Environment.Exit(0);
            return;
        }

        // Запускаем Named Pipe сервер для получения сигналов от других экземпляров
        StartPipeServer();

        // Получаем путь к рабочей директории приложения
        // В режиме разработки ставим рядом с src.
        // В продакшене сохраняем рядом с exe.
        var baseDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The current directory can differ from the exe folder when the app is started from an IDE
        // or a shell. For that reason both are tried as starting points for the project search.
        var currentDirectory = Directory.GetCurrentDirectory();

        // The search goes upward from the exe folder first, then from the current directory. If
        // neither finds a marker, the exe folder itself is used, so in an installed copy with no
        // markers above it projectRoot equals baseDirectory.
        var projectRoot = FindProjectRoot(baseDirectory) ?? FindProjectRoot(currentDirectory) ?? baseDirectory;

        // Если мы находим проект, путь к appsettings.json проекта важнее, чем то, где мы сейчас запускаемся (например, из папки сборки или разных окружений)
        var configDirectory = projectRoot != currentDirectory && Directory.Exists(Path.Combine(projectRoot, "Clients", "BrameLor.Wpf"))
            ? Path.Combine(projectRoot, "Clients", "BrameLor.Wpf")
            : baseDirectory;

        // configDirectory is the project's Clients/BrameLor.Wpf folder only when a project root
        // was found, it differs from the current directory, and that folder exists. For example,
        // launching with the repository root as the current directory makes projectRoot equal
        // currentDirectory, so the exe folder is used. The comparison is a plain string match, so
        // a difference in letter case also counts as different.
        var settingsPath = Path.Combine(configDirectory, "appsettings.json");

        // Миграция пользовательских настроек в
        // %LOCALAPPDATA%\BrameLor\Config\appsettings.user.json.
        var userSettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrameLor", "Config", "appsettings.user.json");

        // EnsureUserConfig receives both the bundled and the user file paths. Any exception it
        // raises is dropped, so start-up goes on with whatever user file exists, or none.
        try
        {
            BrameLor.Wpf.Services.ConfigMergeService.EnsureUserConfig(settingsPath, userSettingsPath);
        }
        catch (System.Exception)
        {
            // Миграция не критична — продолжаем без неё.
        }

        // Sources added later override keys from earlier ones: the bundled appsettings.json first,
        // then the user file, then environment variables. The bundled file is required, so if it
        // is missing, Build throws before Serilog is configured and the exception leaves the
        // constructor unlogged.
        var configurationBuilder = new ConfigurationBuilder()
            .SetBasePath(configDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false);

        // Пользовательский overlay из %LOCALAPPDATA% — приоритетнее bundled.
        if (File.Exists(userSettingsPath))
        {
            // The user file is added only if it exists at start-up, so a file created later is not
            // read until the next launch. Once it is added, reloadOnChange refreshes its values
            // when it is edited on disk.
            configurationBuilder.AddJsonFile(userSettingsPath, optional: false, reloadOnChange: true);
        }

        // Environment variables come last and override both JSON files. A variable named
        // ApiSettings__BaseUrl maps to the key ApiSettings:BaseUrl.
        configurationBuilder.AddEnvironmentVariables();
        // Kept in the static property so that ConfigureServices, the host registration and the
        // DPAPI override below all work on this one instance.
        Configuration = configurationBuilder.Build();

        // Читаем сохранённый переопределяющий URL API из DPAPI и подменяем
        // в IConfiguration до того как DI-контейнер его прочтёт.
        try
        {
            // This DPAPI store is a separate instance from the one the container registers later.
            // It is created directly because the container does not exist yet at this point.
            var dpapi = new Services.DpapiSecureStorageService();
            // A null, blank or non-absolute value leaves the configured URL unchanged. A value
            // with surrounding spaces is trimmed before the check and before it is written. A
            // relative value such as "api/v1" fails TryCreate and is ignored.
            var overrideUrl = dpapi.Retrieve("api_base_url_override");
            if (!string.IsNullOrWhiteSpace(overrideUrl) &&
                Uri.TryCreate(overrideUrl.Trim(), UriKind.Absolute, out var _))
            {
                // Writing through the indexer sets the key on the configuration providers. Later
                // reads of ApiSettings:BaseUrl in ConfigureServices, and through the
                // IConfiguration registered in the host, therefore see the override.
                Configuration!["ApiSettings:BaseUrl"] = overrideUrl.Trim();
            }
        }
        catch (System.Exception)
        {
            // DPAPI недоступен — тихо продолжаем с настройками из appsettings.json.
        }

        // Открытие логов в режиме разработки ставим рядом с src.
        // В продакшене ставим в %LOCALAPPDATA%\BrameLor\Logs
        string logsDirectory;
        // This uses the same project-root test as the config folder, but it looks for an existing
        // logs folder. Without that folder, even a run from the source tree logs to LocalAppData.
        if (projectRoot != currentDirectory && Directory.Exists(Path.Combine(projectRoot, "logs")))
        {
            // Разработка: папка логов рядом с src
            logsDirectory = Path.Combine(projectRoot, "logs", "wpf");
        }
        else
        {
            // Продакшен: логи в %LOCALAPPDATA%\BrameLor
            logsDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrameLor", "Logs");
        }
        // CreateDirectory also creates missing parent folders and does nothing if the folder
        // already exists, so it is safe on every launch.
        Directory.CreateDirectory(logsDirectory);
        // Each launch gets a new file name from local time, down to the second. The middle-dot
        // separators keep colons out of the name, because Windows does not allow colons in file
        // names.
        var today = DateTime.Now.ToString("yyyy.MM.dd-HH·mm·ss");
        var logFilePath = Path.Combine(logsDirectory, $"bramelor-wpf-{today}.log");
        // Stored for ConfigureServices, which runs later inside the host build and cannot see the
        // local variable.
        _logFilePath = logFilePath;

        // Конфигурация Serilog: консоль и файл.
        Log.Logger = new LoggerConfiguration()
            .ReadFrom.Configuration(Configuration!)
            .WriteTo.Console(
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] 💻[WPF] {Message:lj} <s:{SourceContext}>{NewLine}{Exception}")
            .WriteTo.File(
                logFilePath,
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] 💻[WPF] {Message:lj} {Properties:j}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024L * 1024L * 1024L,
                rollingInterval: RollingInterval.Infinite,
                retainedFileCountLimit: 50)
            .Enrich.FromLogContext()
            .CreateLogger();
        
        // Only the host build is guarded here. A failure is logged as Fatal and rethrown, so
        // constructing App fails and the WPF application never reaches OnStartup.
        try
        {
            // These four entries record which folders the path logic above chose. They are the
            // first thing to check when configuration or logs turn up somewhere unexpected.
            Log.Information("💻 Запуск WPF приложения BrameLor");
            Log.Information("💻 Рабочая директория: {WorkingDir}", currentDirectory);
            Log.Information("💻 Корневая директория проекта: {ProjectRoot}", projectRoot);
            Log.Information("💻 Папка логов: {LogsDir}", logsDirectory);

            // Настройка generic host для управления DI-контейнером
            _host = Host.CreateDefaultBuilder()
                .UseContentRoot(baseDirectory)
                .UseSerilog() // Используем статический Log.Logger, настроенный выше
                .ConfigureServices((context, services) =>
                {
                    // The configuration built above is registered after the host's own default, so
                    // single resolutions of IConfiguration return it, with the chosen folder and
                    // the DPAPI override. ConfigureServices then adds everything else to the same
                    // collection.
                    services.AddSingleton<IConfiguration>(Configuration!);
                    ConfigureServices(services);
                })
                .Build();
        }
        catch (Exception ex)
        {
            // Ошибку запишет Serilog в лог, исключение пробрасывается дальше.
            Log.Fatal(ex, "💻 Критическая ошибка при инициализации WPF приложения");
            // A bare throw keeps the original stack trace of the build failure.
            throw;
        }
    }

    /// <summary>
    /// Настройка сервисов для Dependency Injection
    /// </summary>
    private void ConfigureServices(IServiceCollection services)
    {
        // Регистрируем провайдер пути к лог-файлу
        var logFileProvider = new Services.Logging.LogFileProvider();
        // The path is set before registration, so the instance handed out by the container already
        // points at the file Serilog writes to.
        logFileProvider.SetCurrentLogFilePath(_logFilePath);
        // Registering a ready instance means the container hands out this object and never
        // constructs another one.
        services.AddSingleton<Services.Logging.ILogFileProvider>(logFileProvider);

        // Регистрация Microsoft.Extensions.Logging поверх Serilog, чтобы ILogger<T>
        // резолвился в DI.
        services.AddLogging();

        // Регистрация настроек
        var apiBaseUrl = Configuration!.GetSection("ApiSettings:BaseUrl").Value;
        // The build fails when the key is missing or empty after all sources and the override are
        // applied. The exception reaches the constructor's catch, where it is logged as Fatal and
        // rethrown. A non-empty but malformed value passes this check and throws later, when a
        // client's new Uri runs.
        if (string.IsNullOrEmpty(apiBaseUrl))
        {
            throw new InvalidOperationException("ApiSettings:BaseUrl не найден в конфигурации приложения. Проверьте appsettings.json.");
        }

        // Настройки чата из конфигурации `Chat` в appsettings.json.
        services.Configure<BrameLor.Application.Communication.Configuration.ChatSettings>(
            Configuration!.GetSection("Chat"));

        // История версий: настройки из конфигурации `FileVersionDiff`.
        services.Configure<BrameLor.Wpf.Configuration.FileVersionDiffSettings>(
            Configuration!.GetSection("FileVersionDiff"));

        // Time Tracking: настройки активности и автозакрытия интервалов.
        services.Configure<BrameLor.Wpf.Configuration.TimeTrackingSettings>(
            Configuration!.GetSection("TimeTracking"));

        // Настройки загрузки файлов из конфигурации `FileUpload`.
        services.Configure<BrameLor.Wpf.Configuration.FileUploadSettings>(
            Configuration!.GetSection("FileUpload"));

        // Настройки мобильного приложения из конфигурации `MobileApp`.
        services.Configure<BrameLor.Wpf.Configuration.MobileAppSettings>(
            Configuration!.GetSection("MobileApp"));

        // Ui: настройки интерфейса из конфигурации `Ui`.
        services.Configure<BrameLor.Wpf.Configuration.UiSettings>(
            Configuration!.GetSection("Ui"));

        // Писатель пользовательского файла настроек.
        services.AddSingleton<Services.IUserConfigWriter, Services.UserConfigWriter>();

        // Сервисы
        services.AddSingleton<Services.INavigationPreferences, Services.NavigationPreferencesService>();
        services.AddSingleton<Services.IWindowGeometryService, Services.WindowGeometryService>();
        // Извлечение текста из документов.
        services.AddSingleton<Services.IDocumentTextExtractor, Services.DocumentTextExtractor>();

        // Защищённое хранилище (DPAPI) и SessionGate
        services.AddSingleton<Services.ISecureStorageService, Services.DpapiSecureStorageService>();
        // SessionGate is a singleton, and the lookup-cache factory below resolves the same
        // instance to subscribe to its session events.
        services.AddSingleton<Services.ISessionGate, Services.SessionGate>();
        services.AddSingleton<Services.ITokenService, Services.TokenService>();
        services.AddSingleton<BrameLor.Application.Common.Interfaces.ICurrentUserService, Services.WpfCurrentUserService>();
        // Transient because AddHttpMessageHandler needs a new handler instance for each client
        // pipeline it builds. A delegating handler instance cannot be placed in more than one
        // pipeline.
        services.AddTransient<Services.AuthenticationDelegatingHandler>();
        services.AddSingleton<Services.IMachineIdentifier, Services.MachineIdentifier>();
        services.AddSingleton<Services.IClientIdentityService, Services.ClientIdentityService>();
        services.AddSingleton<Services.ITrayIconService, Services.TrayIconService>();
        // The authentication client gets no AuthenticationDelegatingHandler, unlike the API
        // clients below. Its lambda also reads the base URL from configuration each time a client
        // is configured, instead of using the apiBaseUrl captured above.
        services.AddHttpClient<Services.IAuthService, Services.AuthService>((serviceProvider, client) =>
        {
            client.BaseAddress = new Uri(Configuration!.GetSection("ApiSettings:BaseUrl").Value!);
        });

        // Лицензии: хранилище статуса + REST-клиент с AuthenticationDelegatingHandler.
        services.AddSingleton<Services.Licensing.ILicenseStatusStore, Services.Licensing.LicenseStatusStore>();
        // This pattern repeats for each authenticated typed client: the base address comes from
        // apiBaseUrl, and AuthenticationDelegatingHandler sits in front of the primary handler so
        // every request passes through it.
        services.AddHttpClient<Services.Licensing.ILicenseApiClient, Services.Licensing.LicenseApiClient>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        // WPF 401-handling: все Authenticated HttpClient'ы получают
        // AuthenticationDelegatingHandler.
        services.AddHttpClient<Services.IProjectService, Services.ProjectService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        services.AddHttpClient<Services.IMainDashboardService, Services.MainDashboardService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        // Задачи.
        services.AddHttpClient<Services.ITaskService, Services.TaskService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        services.AddHttpClient<Services.ICommentService, Services.CommentService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        // Чек-листы задач.
        services.AddHttpClient<Services.IChecklistService, Services.ChecklistService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        // Модуль «Аналитика» и отчёты.
        services.AddHttpClient<Services.Reports.IReportsService, Services.Reports.ReportsService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        // Дашборды.
        services.AddHttpClient<Services.Reports.IDashboardsService, Services.Reports.DashboardsService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        // Финансовый модуль проекта.
        services.AddHttpClient<Services.Finance.IFinanceService, Services.Finance.FinanceService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        // UI-сервис диалогов — единая точка показа окон подтверждения/предупреждения/ошибки.
        services.AddSingleton<Services.IDialogService, Services.DialogService>();

        services.AddHttpClient<Services.ILookupService, Services.LookupService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();
        // Кеш справочников; инвалидация при открытии и закрытии сессии.
        services.AddSingleton<Services.ILookupCache>(sp =>
        {
            // The factory runs on the first resolution of ILookupCache. Invalidate is hooked to
            // both session events, so cached lookups are dropped when a session closes and again
            // when a new one opens.
            var cache = new Services.LookupCache();
            var session = sp.GetRequiredService<Services.ISessionGate>();
            session.SessionClosed += cache.Invalidate;
            session.SessionOpened += cache.Invalidate;
            return cache;
        });
        // Фабрика ITaskService с отложенным разрешением.
        services.AddSingleton<Func<Services.ITaskService>>(sp =>
            () => sp.GetRequiredService<Services.ITaskService>());

        services.AddHttpClient<Services.IProjectMemberService, Services.ProjectMemberService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        services.AddHttpClient<Services.IFileService, Services.FileService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        // Превью и сравнение файлов.
        services.AddSingleton<Services.IFilePreviewService, Services.FilePreviewService>();
        services.AddSingleton<Services.IFileDiffService, Services.FileDiffService>();
        services.AddSingleton<Services.Signatures.ISignatureMergeService, Services.Signatures.BouncyCastleSignatureMergeService>();
        services.AddSingleton<Services.Images.IHeicConversionService, Services.Images.MagickHeicConversionService>();
        services.AddSingleton<Services.INavigationService, Services.NavigationService>();
        services.AddSingleton<Services.IDialogService, Services.DialogService>();

        // BrameLor 1.0.40/1.0.41: центральный SnackbarMessageQueue для toast-уведомлений.
        services.AddSingleton<ISnackbarMessageQueue, SnackbarMessageQueue>();

        services.AddSingleton<Services.IProjectUpdateNotifier, Services.ProjectUpdateNotifier>();
        services.AddSingleton<Services.ITaskUpdateNotifier, Services.TaskUpdateNotifier>();
        // UI-диспетчер для маршалинга в UI-поток.
        services.AddSingleton<Services.IUiDispatcher, Services.WpfUiDispatcher>();

        // Координатор счётчиков непрочитанных.
        services.AddSingleton<Services.Tasks.IUnreadCountersCoordinator, Services.Tasks.UnreadCountersCoordinator>();

        // Realtime-канал доставки событий на все клиенты.
        services.AddSingleton<Services.SignalR.SignalRService>();

        services.AddHttpClient<Services.IDeviceOnlineSystemInfoReporter, Services.DeviceOnlineSystemInfoReporter>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
            // A 20-second timeout instead of the HttpClient default of 100 seconds. The bug-report
            // client below uses the same value.
            client.Timeout = TimeSpan.FromSeconds(20);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();
        services.AddHttpClient<Services.BugReports.IBugReportService, Services.BugReports.BugReportService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
            client.Timeout = TimeSpan.FromSeconds(20);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();
        services.AddSingleton<Services.IDebugConsoleService, Services.DebugConsoleService>();

        // BrameLor 1.0.46: автообновление WPF-клиента через Velopack.
        services.AddSingleton<Services.Updates.IUpdateService, Services.Updates.UpdateService>();

        // Коммуникации: чат и уведомления.
        services.AddHttpClient<Services.Communication.IChatService, Services.Communication.ChatService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();
        
        services.AddHttpClient<Services.Communication.INotificationService, Services.Communication.NotificationService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        // Time Tracking: локальный трекер активности и отправка интервалов на сервер.
        services.AddSingleton<Services.TimeTracking.IActivityTrackerService, Services.TimeTracking.ActivityTrackerService>();
        services.AddHttpClient<Services.TimeTracking.ITimeTrackingService, Services.TimeTracking.TimeTrackingService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
            // A two-minute timeout for this client, longer than the 20 seconds used by the
            // reporter clients above.
            client.Timeout = TimeSpan.FromMinutes(2);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        // Time Tracking: синхронизация логов таймтрекинга.
        services.AddSingleton<Services.TimeTracking.ITimeLogSyncService, Services.TimeTracking.TimeLogSyncService>();

        // In-memory кеш.
        services.AddMemoryCache();

        // Time Tracking: определение файла/задачи по заголовку окна.
        services.AddSingleton<Services.TimeTracking.WindowTitleFileNameParser>();
        services.AddSingleton<Services.TimeTracking.ITaskWeakFileAssociationTracker, Services.TimeTracking.TaskWeakFileAssociationTracker>();
        // Time Tracking: трекер активности пользователя по задачам.
        services.AddSingleton<Services.TimeTracking.IUserTaskActivityTracker, Services.TimeTracking.UserTaskActivityTracker>();
        // Time Tracking: трекер файловой активности во VFS.
        services.AddSingleton<Services.TimeTracking.IVfsFileActivityTracker, Services.TimeTracking.VfsFileActivityTracker>();
        // Time Tracking: определение проекта для VFS.
        services.AddSingleton<Services.TimeTracking.IVfsProjectResolver, Services.TimeTracking.VfsProjectResolver>();
        // Time Tracking weak-file: кеш имя файла -> список задач.
        services.AddSingleton<Services.TimeTracking.IFileNameTaskLookupCache, Services.TimeTracking.FileNameTaskLookupCache>();
        // Time Tracking weak-file: предложение привязать активное окно к задаче.
        services.AddSingleton<Services.TimeTracking.IWeakAssociationAttachPromptService, Services.TimeTracking.WeakAssociationAttachPromptService>();
        // Registered once as its concrete type. ITaskFileChangeNotifier below resolves this same
        // instance, so change notifications sent through the interface reach this sync service.
        services.AddSingleton<Services.TimeTracking.TaskFileLookupCacheSyncService>();
        services.AddSingleton<Services.TimeTracking.ITaskFileChangeNotifier>(sp =>
            sp.GetRequiredService<Services.TimeTracking.TaskFileLookupCacheSyncService>());
        // Time Tracking: назначение времени на задачи.
        services.AddSingleton<Services.TimeTracking.ITaskTimeAssignmentService, Services.TimeTracking.TaskTimeAssignmentService>();
        // Time Tracking: определение активной задачи.
        services.AddSingleton<Services.TimeTracking.IActiveTaskResolver, Services.TimeTracking.ActiveTaskResolver>();
        // Фоновый сервис таймтрекинга.
        services.AddHostedService<Services.TimeTracking.TimeTrackingBackgroundService>();

        // Настройки VFS:Cache из appsettings.json: MaxCacheSizeMB — лимит RAM-кеша.
        var vfsMaxCacheMb = Configuration.GetValue<int>("VFS:Cache:MaxCacheSizeMB", 1024);
        // With the default of 1024 MB, SizeLimit is 1024 × 1024 × 1024 = 1,073,741,824. A missing
        // key gives 1024, and a non-numeric value makes GetValue throw during the build. Once a
        // SizeLimit is set, every entry added to this cache must give a Size, or the add throws.
        // This registration comes after AddMemoryCache, so a single IMemoryCache resolution
        // returns this size-limited cache.
        services.AddSingleton<Microsoft.Extensions.Caching.Memory.IMemoryCache>(sp =>
            new Microsoft.Extensions.Caching.Memory.MemoryCache(
                new Microsoft.Extensions.Caching.Memory.MemoryCacheOptions
                {
                    SizeLimit = vfsMaxCacheMb * 1024L * 1024L,
                    // При превышении лимита удаляется 25% записей
                    CompactionPercentage = 0.25,
                }));

        // HttpClient для INetworkDetectionService.
        services.AddHttpClient("NetworkDetection", client =>
        {
            // A named client without the authentication handler and with a 30-second timeout. The
            // NetworkDetectionService factory below creates it by name.
            client.BaseAddress = new Uri(apiBaseUrl);
            client.Timeout = TimeSpan.FromSeconds(30);
        });

        // Built by hand so that the client created from the "NetworkDetection" registration goes
        // in alongside four resolved services. The factory runs once for this singleton, so the
        // service keeps that one HttpClient for as long as it lives.
        services.AddSingleton<Services.VFS.INetworkDetectionService>(sp =>
            new Services.VFS.NetworkDetectionService(
                sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("NetworkDetection"),
                sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Services.VFS.NetworkDetectionService>>(),
                sp.GetRequiredService<Services.IDebugConsoleService>(),
                sp.GetRequiredService<Services.ITokenService>()));

        // INetworkCache с AuthenticationDelegatingHandler.
        services.AddHttpClient<Services.VFS.INetworkCache, Services.VFS.NetworkCache>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
            // A 60-second timeout for the network cache client.
            client.Timeout = TimeSpan.FromSeconds(60);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        services.AddSingleton<Services.VFS.IAdaptiveSyncStrategy, Services.VFS.AdaptiveSyncStrategy>();
        // Регистрация локального кеша.
        services.AddSingleton<Services.VFS.ILocalFileCache, Services.VFS.LocalFileCache>();

        // Регистрация иерархического кэша
        services.AddSingleton<Services.VFS.IHierarchicalCacheService, Services.VFS.HierarchicalCacheService>();

        // ProjectSnapshot: кеш снимков проекта.
        services.AddSingleton<Services.IProjectSnapshotCache, Services.ProjectSnapshotCache>();

        // FileSystemHandler — делает HTTP-запросы к API → обязан работать через
        // AuthenticationDelegatingHandler. Таймаут клиента — 5 минут.
        var fileSystemHandlerClient = services.AddHttpClient<Services.VFS.IFileSystemHandler, Services.VFS.FileSystemHandler>(client =>
        {
            // The builder returned by AddHttpClient holds the client's Name. The singleton
            // registration below uses that name to create the configured client, handler and
            // timeout included, and passes it to ITypedHttpClientFactory, so the shared handler
            // gets the same pipeline as the typed registration.
            client.BaseAddress = new Uri(apiBaseUrl);
            client.Timeout = TimeSpan.FromMinutes(5);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();
        // One instance for the driver, the files tab and OnExit, so the tab hears the driver's events.
        services.AddSingleton<Services.VFS.IFileSystemHandler>(sp => sp.GetRequiredService<Microsoft.Extensions.Http.ITypedHttpClientFactory<Services.VFS.FileSystemHandler>>()
            .CreateClient(sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient(fileSystemHandlerClient.Name)));

        // VFSDriver is a singleton, so OnExit resolves the same driver to release its server
        // locks.
        services.AddSingleton<Services.VFS.IVFSDriver, Services.VFS.VFSDriver>();
        // Registered once as a concrete singleton and reached through two forwarding
        // registrations. The host's StartAsync and StopAsync therefore act on the same object that
        // other classes call through IVFSService.
        services.AddSingleton<Services.VFS.VFSService>();
        // IVFSService резолвится через VFSService
        services.AddSingleton<Services.VFS.IVFSService>(provider => provider.GetRequiredService<Services.VFS.VFSService>());
        // The same instance runs as a hosted service: its health monitor starts with the host (the
        // drive itself is mounted after sign-in, when the licence names the vfs module).
        services.AddHostedService(provider => provider.GetRequiredService<Services.VFS.VFSService>());

        // Регистрация ViewModels — делегат DI-резолвинга
        services.AddSingleton<Func<Type, ViewModels.ViewModelBase>>(serviceProvider => 
            viewModelType => (ViewModels.ViewModelBase)serviceProvider.GetRequiredService(viewModelType));

        // This pattern serves dialogs and detail views: the view model is transient, and a
        // singleton Func resolves a new one from the provider on each call. A long-lived consumer
        // can then open a fresh instance every time without holding the provider.
        services.AddTransient<ViewModels.Projects.AddProjectViewModel>();
        services.AddSingleton<Func<ViewModels.Projects.AddProjectViewModel>>(sp =>
            () => sp.GetRequiredService<ViewModels.Projects.AddProjectViewModel>());
        services.AddTransient<ViewModels.Tasks.AddTaskViewModel>();
        services.AddSingleton<Func<ViewModels.Tasks.AddTaskViewModel>>(sp =>
            () => sp.GetRequiredService<ViewModels.Tasks.AddTaskViewModel>());
        services.AddTransient<ViewModels.Tasks.TaskDetailViewModel>();
        services.AddSingleton<Func<ViewModels.Tasks.TaskDetailViewModel>>(sp =>
            () => sp.GetRequiredService<ViewModels.Tasks.TaskDetailViewModel>());
        // A singleton, matching the MainWindow singleton whose DataContext OnStartup sets to it.
        services.AddSingleton<ViewModels.MainViewModel>();
        services.AddTransient<ViewModels.LoginViewModel>();
        services.AddTransient<ViewModels.MainDashboardViewModel>();
        services.AddTransient<ViewModels.ProjectsViewModel>();
        services.AddTransient<ViewModels.ProjectTasksViewModel>();
        // A singleton, so its state lasts for the life of the app, unlike the transient page view
        // models around it.
        services.AddSingleton<ViewModels.SettingsViewModel>();
        services.AddTransient<ViewModels.HelpViewModel>();
        services.AddTransient<ViewModels.Projects.ProjectOverviewViewModel>();
        services.AddTransient<ViewModels.Projects.ProjectTimelineViewModel>();
        services.AddTransient<ViewModels.Projects.ProjectDetailViewModel>();
        services.AddTransient<ViewModels.Projects.ProjectDetail.Tabs.ProjectSummaryViewModel>();
        services.AddTransient<ViewModels.ProjectsNavigationViewModel>();
        services.AddTransient<ViewModels.Widgets.RecentProjectsWidgetViewModel>();
        services.AddTransient<ViewModels.Widgets.TasksWidgetViewModel>();
        services.AddTransient<ViewModels.Tasks.TaskOverviewViewModel>();
        services.AddTransient<ViewModels.Tasks.AddTaskViewModel>();
        services.AddTransient<ViewModels.TasksViewModel>();
        // Singleton — общий для списка и доски задач.
        services.AddSingleton<ViewModels.Tasks.TasksFiltersViewModel>();
        services.AddTransient<ViewModels.Tasks.TaskListViewModel>();
        services.AddTransient<ViewModels.Tasks.TaskGanttViewModel>();
        services.AddTransient<ViewModels.Tasks.TaskBoardViewModel>();
        services.AddTransient<ViewModels.Tasks.TaskDetailViewModel>();
        services.AddTransient<ViewModels.Tasks.AttachFileToTaskViewModel>();
        services.AddTransient<ViewModels.Dialogs.BugReportDialogViewModel>();
        services.AddSingleton<Func<ViewModels.Dialogs.BugReportDialogViewModel>>(sp => () => sp.GetRequiredService<ViewModels.Dialogs.BugReportDialogViewModel>());
        services.AddSingleton<Func<ViewModels.Tasks.AttachFileToTaskViewModel>>(sp => () => sp.GetRequiredService<ViewModels.Tasks.AttachFileToTaskViewModel>());
        services.AddTransient<ViewModels.Projects.ProjectDetail.Tabs.ProjectMembersViewModel>();
        services.AddTransient<ViewModels.Projects.ProjectDetail.Tabs.AddMemberViewModel>();
        services.AddSingleton<Func<ViewModels.Projects.ProjectDetail.Tabs.AddMemberViewModel>>(sp => () => sp.GetRequiredService<ViewModels.Projects.ProjectDetail.Tabs.AddMemberViewModel>());
        services.AddTransient<ViewModels.Projects.ProjectDetail.Tabs.ProjectFilesViewModel>();
        services.AddTransient<ViewModels.Projects.Files.FileDetailViewModel>();
        services.AddTransient<ViewModels.Projects.Files.CreateFolderViewModel>();
        services.AddTransient<ViewModels.Projects.Files.UploadFileViewModel>();
        services.AddTransient<ViewModels.Projects.Files.MergeSignaturesViewModel>();
        services.AddTransient<ViewModels.Projects.Files.ConvertHeicToJpgViewModel>();

        services.AddSingleton<Func<ViewModels.Projects.Files.CreateFolderViewModel>>(sp => () => sp.GetRequiredService<ViewModels.Projects.Files.CreateFolderViewModel>());
        services.AddSingleton<Func<ViewModels.Projects.Files.UploadFileViewModel>>(sp => () => sp.GetRequiredService<ViewModels.Projects.Files.UploadFileViewModel>());
        services.AddSingleton<Func<ViewModels.Projects.Files.MergeSignaturesViewModel>>(sp => () => sp.GetRequiredService<ViewModels.Projects.Files.MergeSignaturesViewModel>());
        services.AddSingleton<Func<ViewModels.Projects.Files.ConvertHeicToJpgViewModel>>(sp => () => sp.GetRequiredService<ViewModels.Projects.Files.ConvertHeicToJpgViewModel>());
        services.AddTransient<ViewModels.Projects.Files.FilePermissionsViewModel>();
        services.AddSingleton<Func<ViewModels.Projects.Files.FilePermissionsViewModel>>(sp => () => sp.GetRequiredService<ViewModels.Projects.Files.FilePermissionsViewModel>());
        services.AddTransient<ViewModels.Communication.ChatViewModel>();
        services.AddSingleton<Func<ViewModels.Communication.ChatViewModel>>(sp => () => sp.GetRequiredService<ViewModels.Communication.ChatViewModel>());
        // A singleton, so one notifications view model lasts for the life of the app.
        services.AddSingleton<ViewModels.Communication.NotificationsViewModel>();
        // Mobile app QR-login.
        services.AddSingleton<BrameLor.Wpf.Services.IMobileAppQrCodeService, BrameLor.Wpf.Services.MobileAppQrCodeService>();
        services.AddSingleton<ViewModels.MobileAppLinkViewModel>();
        services.AddTransient<ViewModels.TaskCommentsViewModel>();
        services.AddSingleton<Func<ViewModels.TaskCommentsViewModel>>(sp => () => sp.GetRequiredService<ViewModels.TaskCommentsViewModel>());
        // Чек-листы задач.
        services.AddTransient<ViewModels.Tasks.TaskChecklistsViewModel>();
        services.AddSingleton<Func<ViewModels.Tasks.TaskChecklistsViewModel>>(sp =>
            () => sp.GetRequiredService<ViewModels.Tasks.TaskChecklistsViewModel>());
        // Модуль «Аналитика».
        services.AddTransient<ViewModels.Reports.AnalyticsViewModel>();
        services.AddTransient<ViewModels.Reports.DashboardsViewModel>();
        services.AddTransient<ViewModels.Reports.ReportTemplatesViewModel>();
        services.AddTransient<ViewModels.Reports.ReportHistoryViewModel>();
        services.AddTransient<ViewModels.Reports.ScheduledReportsViewModel>();
        // The dashboard detail needs a Guid at runtime, so it is built with ActivatorUtilities.
        // The given id fills the constructor parameter of type Guid, and the remaining parameters
        // come from the provider. The view model itself has no registration above.
        services.AddSingleton<Func<Guid, ViewModels.Reports.DashboardDetailViewModel>>(sp =>
            dashboardId => ActivatorUtilities.CreateInstance<ViewModels.Reports.DashboardDetailViewModel>(sp, dashboardId));
        // Финансовые отчёты по проектам и план-факт.
        services.AddTransient<ViewModels.Reports.FinanceProjectsListViewModel>();
        services.AddTransient<ViewModels.Reports.PlanFactTimelineViewModel>();
        services.AddTransient<ViewModels.Reports.LinkContractDialogViewModel>();
        services.AddTransient<ViewModels.Reports.PlannedPaymentsDialogViewModel>();
        services.AddSingleton<Func<ViewModels.Reports.LinkContractDialogViewModel>>(sp =>
            () => sp.GetRequiredService<ViewModels.Reports.LinkContractDialogViewModel>());
        services.AddSingleton<Func<ViewModels.Reports.PlannedPaymentsDialogViewModel>>(sp =>
            () => sp.GetRequiredService<ViewModels.Reports.PlannedPaymentsDialogViewModel>());

        // Mail classifier — контекст БД (singleton) и сервис классификации.
        services.AddSingleton<Services.ML.MailClassifierDbContext>(sp =>
        {
            // The context is created, and EnsureCreated is called, on the first resolution rather
            // than at host build. Because it is a singleton, that happens once, before any
            // consumer receives the context.
            var ctx = new Services.ML.MailClassifierDbContext(
                sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>());
            ctx.EnsureCreated();
            return ctx;
        });
        // Почта (IMAP) — сервис чтения писем с mail-серверов и SMTP-отправки.
        services.AddHttpClient<Services.Mail.IImapMailService, Services.Mail.ImapMailService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        services.AddSingleton<Services.Mail.ISmtpMailService, Services.Mail.SmtpMailService>();

        services.AddHttpClient<Services.Mail.IMailRegistrationService, Services.Mail.MailRegistrationService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        // Пути ML-хранилища — singleton.
        services.AddSingleton<Services.ML.MlPaths>();
        // MailClassifierService and MlSyncService are linked in OnStartup through SetSyncService,
        // not by constructor injection.
        services.AddSingleton<Services.ML.IMailClassifierService, Services.ML.MailClassifierService>();
        services.AddHttpClient<Services.ML.IMlSyncService, Services.ML.MlSyncService>(client =>
        {
            client.BaseAddress = new Uri(apiBaseUrl);
            // A three-minute timeout for ML synchronisation requests.
            client.Timeout = TimeSpan.FromMinutes(3);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();
        // Именованный HttpClient "ApiClient" с авторизацией.
        services.AddHttpClient("ApiClient", client =>
        {
            // Named "ApiClient" for consumers that request a client from IHttpClientFactory by
            // name. It gets the same base address and authentication handler as the typed clients.
            client.BaseAddress = new Uri(apiBaseUrl);
        }).AddHttpMessageHandler<Services.AuthenticationDelegatingHandler>();

        services.AddTransient<ViewModels.Mail.MailRegistrationViewModel>();

        // Регистрация окон
        services.AddSingleton<MainWindow>();

        // Регистрация фабрики для FileItemViewModel
        services.AddSingleton<Func<Services.IFileService, ViewModels.Projects.Files.FileItemViewModel>>(sp =>
            fileService => new ViewModels.Projects.Files.FileItemViewModel(fileService));
    }

    /// <summary>
    /// Запуск хоста и показ главного окна.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Exceptions from the awaits below land in this catch, because an async void handler has
        // no caller to pass them to. Order matters: the host starts its hosted services,
        // navigation moves to the login page, the window is shown, then the update check and
        // stored-token sign-in run.
        try
        {
            Log.Information("💻 Старт WPF host и инициализация сервисов");
            // StartAsync runs the hosted services' start-up, including VFSService and the
            // time-tracking background service, before any window exists.
            await _host.StartAsync();

            // Связываем классификатор писем с сервисом синхронизации ML.
            var classifier = _host.Services.GetService<Services.ML.IMailClassifierService>();
            var syncService = _host.Services.GetService<Services.ML.IMlSyncService>();

            // The link is made only when both services resolve to these concrete types. With other
            // implementations, or a missing registration, nothing is linked and start-up
            // continues.
            if (classifier is Services.ML.MailClassifierService syncableClassifier && syncService is Services.ML.MlSyncService concreteSync)
            {
                syncableClassifier.SetSyncService(concreteSync);
            }

            // NavigateTo runs before the window is shown. The CurrentViewModel check below relies
            // on it having made a LoginViewModel current.
            var navigationService = _host.Services.GetRequiredService<Services.INavigationService>();
            navigationService.NavigateTo<ViewModels.LoginViewModel>();

            // MainWindow is a singleton. When WPF sets Application.MainWindow to this first
            // window, the pipe listener's restore handler acts on the same object.
            var mainWindow = _host.Services.GetRequiredService<MainWindow>();
            mainWindow.DataContext = _host.Services.GetRequiredService<ViewModels.MainViewModel>();
            mainWindow.Show();

            // Update check (and its timer), then sign-in with what the last session left.
            _ = _host.Services.GetRequiredService<Services.Updates.IUpdateService>().InitializeAsync();
            // The update task is started and not awaited, so a slow check does not hold up
            // sign-in. Sign-in with the stored token is tried only while navigation still shows
            // the login view model.
            if (navigationService.CurrentViewModel is ViewModels.LoginViewModel loginViewModel)
                await loginViewModel.TrySignInWithStoredTokenAsync();

            Log.Information("💻 WPF приложение успешно запущено");
            // base.OnStartup raises the Startup event. Because it runs after the awaits, Startup
            // handlers fire only after the sign-in attempt.
            base.OnStartup(e);
        }
        catch (Exception ex)
        {
            // On any start-up failure, the error goes to the log and to a message box. Shutdown(1)
            // then ends the app with exit code 1, and OnExit still runs.
            Log.Fatal(ex, "💻 Критическая ошибка при запуске WPF приложения");
            MessageBox.Show($"Критическая ошибка при запуске приложения:\n{ex.Message}",
                "BrameLor - Ошибка запуска", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Вызывается при завершении работы приложения
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // Shutdown order: save the local cache index, release server locks, stop SignalR, close
        // IMAP, then stop and dispose the host. Each external step has its own catch, so one
        // failure does not skip the rest. The waits go through WaitOnExit while the UI thread
        // keeps pumping.
        Log.Information("💻 🔄 Начинаем процесс завершения WPF приложения. Код выхода: {ExitCode}", e.ApplicationExitCode);

        try
        {
            Log.Information("💻 Завершение работы WPF приложения");

            // Финальная диагностика перед закрытием
            Log.Information("💻 📊 Диагностика состояния перед закрытием:");

            // Сначала сохраняем индекс локального кэша если есть
            try
            {
                // GetService returns null when the type is not registered. The log lines treat
                // Dispose as the step that saves the index, and it runs here, before the host
                // disposes the container.
                var localCacheForExit = _host.Services.GetService<Services.VFS.ILocalFileCache>();
                if (localCacheForExit != null)
                {
                    Log.Information("💻 💾 Принудительно сохраняем индекс локального кэша перед закрытием...");
                    if (localCacheForExit is IDisposable disposableCache)
                    {
                        disposableCache.Dispose();
                    }
                    Log.Information("💻 ✅ Индекс локального кэша сохранен");
                }
            }
            catch (Exception cacheEx)
            {
                Log.Error(cacheEx, "💻 ❌ Ошибка при сохранении индекса кэша");
            }

            // Снимаем серверные блокировки файлов перед выходом.
            try
            {
                var vfsDriverForExit = _host.Services.GetService<BrameLor.Wpf.Services.VFS.IVFSDriver>();
                if (vfsDriverForExit != null)
                {
                    Log.Information("💻 🔓 Снимаем серверные блокировки файлов перед shutdown...");
                    // Driver locks are released first, then the handler's per-user unlock runs.
                    // Both are awaited on a pool thread through WaitOnExit.
                    WaitOnExit(() => vfsDriverForExit.ReleaseAllServerLocksAsync());
                    Log.Information("💻 ✅ Серверные блокировки сняты");
                }
                // Because of the singleton forwarding registration, this is the same handler
                // instance the driver and the files tab use.
                var fsHandlerForExit = _host.Services.GetService<BrameLor.Wpf.Services.VFS.IFileSystemHandler>();
                if (fsHandlerForExit != null)
                {
                    WaitOnExit(() => fsHandlerForExit.UnlockAllServerLocksForCurrentUserAsync());
                }
            }
            catch (Exception lockReleaseEx)
            {
                Log.Warning(lockReleaseEx, "💻 ⚠️ Ошибка при снятии блокировок, продолжаем закрытие");
            }

            // Явно останавливаем SignalR до остановки хоста
            var signalRService = _host.Services.GetService<Services.SignalR.SignalRService>();
            if (signalRService != null)
            {
                Log.Information("💻 📊 SignalR сервис найден, явно вызываем StopAsync перед хостом...");
                try
                {
                    var signalRStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // The stopwatch measures the whole wait, including any dispatcher work
                    // processed while StopAsync was pending.
                    WaitOnExit(() => signalRService.StopAsync());
                    signalRStopwatch.Stop();
                    Log.Information("💻 ✅ SignalR остановлен явно за {ElapsedMs}ms", signalRStopwatch.ElapsedMilliseconds);
                }
                catch (Exception sigEx)
                {
                    Log.Warning(sigEx, "💻 ⚠️ Ошибка при явной остановке SignalR, продолжаем закрытие");
                }
            }
            else
            {
                Log.Information("💻 📊 SignalR сервис не найден (не запущен)");
            }

            // Явно закрываем persistent IMAP-соединение до остановки хоста.
            var imapMailService = _host.Services.GetService<Services.Mail.IImapMailService>();
            if (imapMailService != null)
            {
                try
                {
                    // The async lambda wraps DisposeAsync's ValueTask in a Task, so WaitOnExit can
                    // wait on it.
                    WaitOnExit(async () => await imapMailService.DisposeAsync());
                    Log.Information("💻 ✅ IMAP persistent-соединение закрыто");
                }
                catch (Exception imapEx)
                {
                    Log.Warning(imapEx, "💻 ⚠️ Ошибка при закрытии IMAP-соединения, продолжаем закрытие");
                }
            }

            var vfsService = _host.Services.GetService<Services.VFS.VFSService>();
            if (vfsService != null)
            {
                // Only logged here. VFSService is stopped by the host, as a hosted service, in the
                // next step.
                Log.Information("💻 📊 VFS сервис найден в DI контейнере, IsRunning: {IsRunning}", vfsService.IsRunning);
            }

            // Принудительная остановка хоста с таймаутом
            Log.Information("💻 🛑 Начинаем остановку хоста...");
            var stopWatch = System.Diagnostics.Stopwatch.StartNew();

            // The using block disposes the host, and with it the container and its singletons,
            // after StopAsync returns. The five-second argument cancels the token passed to hosted
            // services once that time has passed.
            using (_host)
            {
                Log.Information("💻 ⏳ Вызываем _host.StopAsync() с таймаутом 5 секунд...");
                WaitOnExit(() => _host.StopAsync(TimeSpan.FromSeconds(5)));
                stopWatch.Stop();
                Log.Information("💻 ✅ Хост остановлен успешно за {ElapsedMs}ms", stopWatch.ElapsedMilliseconds);
            }

            Log.Information("💻 ✅ WPF приложение успешно завершено");
        }
        catch (Exception ex)
        {
            // Errors outside the per-step catches, such as a failing host stop, end up here. The
            // finally block still stops the pipe, frees the mutex and flushes the log.
            Log.Error(ex, "💻 ❌ Критическая ошибка при завершении WPF приложения");
        }
        finally
        {
            // Остановка Pipe-сервера
            try
            {
                // Cancel makes the pipe loop's WaitForConnectionAsync throw
                // OperationCanceledException, which breaks the loop.
                _pipeServerCts?.Cancel();
                _pipeServerCts?.Dispose();
                _pipeServerCts = null;
            }
            catch { /* ignore */ }

            // Освобождение Mutex
            try
            {
                // ReleaseMutex only works on the thread that acquired it. This method stays on the
                // UI thread, and the empty catch swallows any error before Dispose still runs.
                _singleInstanceMutex?.ReleaseMutex();
                // Dispose closes this process's handle to the mutex, leaving the name available to
                // the next launch.
                _singleInstanceMutex?.Dispose();
                _singleInstanceMutex = null;
            }
            catch { /* ignore */ }

            Log.Information("💻 📝 Закрытие Serilog Logger");
            // CloseAndFlush writes any buffered events to the file and console before the process
            // ends. Later Log calls are no longer written to those sinks.
            Log.CloseAndFlush();
        }

        // Called after the cleanup, so WPF's Exit event handlers run last.
        base.OnExit(e);
    }

    /// <summary>
    /// Runs a shutdown step on the thread pool and waits for it while the dispatcher keeps
    /// processing, so a step that marshals to the UI thread (Dispatcher.Invoke, a continuation of
    /// an operation started there) cannot deadlock against this wait.
    /// </summary>
    private static void WaitOnExit(Func<System.Threading.Tasks.Task> step)
    {
        // Task.Run starts the step on the thread pool, so even its synchronous first part stays
        // off the UI thread.
        var task = System.Threading.Tasks.Task.Run(step);
        var frame = new System.Windows.Threading.DispatcherFrame();
        // The continuation runs on the default scheduler, not the dispatcher, so it can clear
        // Continue while the UI thread is inside PushFrame. Clearing it makes PushFrame return.
        task.ContinueWith(_ => frame.Continue = false, System.Threading.Tasks.TaskScheduler.Default);
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        // The task has already finished here, so this call does not block. It rethrows the step's
        // exception directly, not wrapped in an AggregateException, for the caller's catch blocks
        // to log.
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Отправляет сигнал восстановления через Named Pipe
    /// </summary>
    private static void SendRestoreCommandViaPipe()
    {
        // An out-only client on the local machine ("."). Connect waits up to 2000 ms for a free
        // server instance and throws a timeout if none appears. Any failure is dropped, and the
        // caller exits either way.
        try
        {
            using var client = new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.Out);
            client.Connect(2000);
            // AutoFlush sends the line at once. Disposing the writer and the client closes the
            // pipe, which ends the server's ReadLineAsync.
            using var writer = new System.IO.StreamWriter(client) { AutoFlush = true };
            writer.WriteLine("restore");
        }
        catch
        {
            // Ignore errors - первый экземпляр мог уже завершиться или занят
        }
    }

    /// <summary>
    /// Запускает Named Pipe сервер для получения сигналов от других экземпляров
    /// </summary>
    private void StartPipeServer()
    {
        // One token is shared by the loop condition, the connection wait and the error delay, so a
        // single Cancel in OnExit stops the loop at any of the three.
        _pipeServerCts = new System.Threading.CancellationTokenSource();
        var ct = _pipeServerCts.Token;

        // The loop runs on the thread pool for the life of the app. The returned task is not kept.
        System.Threading.Tasks.Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // A new server instance is created on each pass, with at most one instance, so
                    // one client is served at a time. A client that connects between two passes
                    // waits in Connect until the next instance exists.
                    using var server = new System.IO.Pipes.NamedPipeServerStream(
                        PipeName,
                        System.IO.Pipes.PipeDirection.In,
                        1,
                        System.IO.Pipes.PipeTransmissionMode.Byte,
                        System.IO.Pipes.PipeOptions.Asynchronous);

                    // The Asynchronous option lets this wait be cancelled by the token.
                    await server.WaitForConnectionAsync(ct);

                    using var reader = new System.IO.StreamReader(server);
                    // Reads a single line, and only the exact text "restore" triggers anything.
                    // The using declarations close the connection at the end of each pass,
                    // whatever was received.
                    string? message = await reader.ReadLineAsync();

                    if (message == "restore")
                    {
                        // Маршалим в UI-поток через Dispatcher
                        Dispatcher.Invoke(() =>
                        {
                            // Dispatcher.Invoke blocks the pipe thread until the UI work finishes.
                            // An app window of this project's MainWindow type runs
                            // RestoreFromTray. Any other window is shown, set to normal state and
                            // activated. If no window exists yet, the message is dropped.
                            if (MainWindow is MainWindow mainWin)
                            {
                                mainWin.RestoreFromTray();
                            }
                            else if (MainWindow != null)
                            {
                                MainWindow.Show();
                                MainWindow.WindowState = WindowState.Normal;
                                MainWindow.Activate();
                            }
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation, triggered from OnExit, ends the loop.
                    break;
                }
                catch
                {
                    // Continue listening after errors
                    try
                    {
                        // After any other error, the loop waits 500 ms and listens again. If the
                        // wait itself is cancelled, the inner catch ends the loop.
                        await System.Threading.Tasks.Task.Delay(500, ct);
                    }
                    catch
                    {
                        break;
                    }
                }
            }
        }, ct);
    }

    /// <summary>
    /// Ищет корневую папку проекта по маркерным файлам.
    /// Использует строгую проверку маркерных файлов проекта BrameLor.
    /// </summary>
    private static string? FindProjectRoot(string startPath)
    {
        // Walks from startPath up to the drive root, checking each folder for any of the three
        // markers, and returns the first match, the one nearest startPath. For example, starting
        // at repo\Clients\BrameLor.Wpf\bin\Debug, the walk climbs folder by folder and stops at
        // repo if repo\src\BrameLor.sln exists.
        var directory = new DirectoryInfo(startPath);
        while (directory != null)
        {
            var slnPath = Path.Combine(directory.FullName, "src", "BrameLor.sln");
            var jenkinsPath = Path.Combine(directory.FullName, "Jenkinsfile");
            var memoryBank = Path.Combine(directory.FullName, "memory-bank");

            // One marker is enough: src/BrameLor.sln, a Jenkinsfile or a memory-bank folder. A
            // Jenkinsfile in an unrelated parent directory would also match.
            if (File.Exists(slnPath) || File.Exists(jenkinsPath) || Directory.Exists(memoryBank))
            {
                return directory.FullName;
            }
            // Parent is null at the root, which ends the loop and returns null. A startPath that
            // does not exist is still walked, because DirectoryInfo does not require the folder to
            // exist.
            directory = directory.Parent;
        }
        return null;
    }
}
