/*
 * Backs a settings screen. It reads known server addresses from configuration and a stored
 * override, and runs connection diagnostics: hop count, local adapter, and measured bandwidth and
 * latency. It also shows and clears cache statistics, checks for and installs updates, and saves
 * or deletes mail passwords in secure storage. The constructor wires commands and event handlers,
 * then starts InitializeAsync, which loads the server list, the current server, diagnostics and
 * cache statistics in that order. The update, diagnostics and cache operations share the IsBusy
 * flag, and each returns at once when it finds the flag set. Network quality comes either from an
 * explicit refresh or from the detection service's event, and both paths write the same
 * properties.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Input;
using BrameLor.Wpf.Models;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.VFS;
using BrameLor.Wpf.Services.Updates;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BrameLor.Wpf.ViewModels;

public sealed class SettingsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Secure-storage key for the user's chosen API address. LoadCurrentServer reads it,
    /// SaveServerOverride writes it and ClearServerOverride deletes it.
    /// </summary>
    private const string ApiBaseUrlOverrideKey = "api_base_url_override";

    private readonly IConfiguration _configuration;
    private readonly ILogger<SettingsViewModel> _logger;
    private readonly IUpdateService _updateService;
    private readonly ISecureStorageService _secureStorageService;
    private readonly IHierarchicalCacheService _cacheService;
    private readonly IVFSService _vfsService;
    private readonly IDialogService _dialogService;
    private readonly INetworkDetectionService _networkDetectionService;
    private readonly ISnackbarMessageQueue _snackbar;
    private readonly IDebugConsoleService _debugConsoleService;
    private readonly INavigationPreferences _navigationPreferences;

    /// <summary>
    /// Shared guard for CheckUpdatesAsync, RefreshDiagnosticsAsync, RefreshCacheAsync and
    /// ClearCacheAsync. It is set before their first await and reset in finally, so a later call is
    /// ignored while an earlier one is still running.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// The dash strings are placeholders that the UI shows until the first load or refresh fills in
    /// real values.
    /// </summary>
    private string _updatesStatusText = "—";

    private string _serverStatusText = "—";
    private string _selectedServerAddress;
    private string _currentServerAddress = "—";
    private int _pingMs;
    private int _hopsToServer;
    private string _networkType = "—";
    private double _networkLinkSpeedMbps;
    private int _realBandwidthMbps;
    private int _realLatencyMs;
    private string _vfsNetworkType = "—";
    private int _networkQualityScore;
    private string _realSpeedMeasuredAt = "—";
    private string _diagnosticsStatusText = "—";
    private int _cacheFillPercent;
    private double _cacheHitRatio;
    private string _cacheStatusText = "—";
    private bool _isRightClickBackEnabled;
    private string _imapPassword = string.Empty;
    private string _smtpPassword = string.Empty;
    private string _mailPasswordsStatus = string.Empty;

    public SettingsViewModel(
        IConfiguration configuration,
        ILogger<SettingsViewModel> logger,
        IUpdateService updateService,
        ISecureStorageService secureStorageService,
        IHierarchicalCacheService cacheService,
        IVFSService vfsService,
        IDialogService dialogService,
        INetworkDetectionService networkDetectionService,
        ISnackbarMessageQueue snackbarMessageQueue,
        IDebugConsoleService debugConsoleService,
        INavigationPreferences navigationPreferences)
    {
        _configuration = configuration;
        _logger = logger;
        _updateService = updateService;
        _secureStorageService = secureStorageService;
        _cacheService = cacheService;
        _vfsService = vfsService;
        _dialogService = dialogService;
        _networkDetectionService = networkDetectionService;
        _snackbar = snackbarMessageQueue;
        _debugConsoleService = debugConsoleService;
        _navigationPreferences = navigationPreferences;
        // Seeds the backing field directly so that building the view model does not raise a change
        // or write the value back to the preferences.
        _isRightClickBackEnabled = navigationPreferences.RightClickBackEnabled;

        AvailableServers = new ObservableCollection<string>();

        // Команда проверки обновлений
        CheckUpdatesCommand = new AsyncRelayCommand(CheckUpdatesAsync);
        // The button always forces a fresh measurement. InitializeAsync calls the method with the
        // default of false and accepts whatever data the detection service already has.
        RefreshDiagnosticsCommand = new AsyncRelayCommand(() => RefreshDiagnosticsAsync(forceNetworkRefresh: true));
        RefreshCacheCommand = new AsyncRelayCommand(RefreshCacheAsync);
        ClearCacheCommand = new AsyncRelayCommand(ClearCacheAsync);
        // The second delegate gives CanExecute. It is re-evaluated when SelectedServerAddress
        // changes, because that setter asks WPF to requery commands.
        SaveServerCommand = new RelayCommand(_ => SaveServerOverride(), _ => CanSaveServerOverride());
        ClearServerOverrideCommand = new RelayCommand(_ => ClearServerOverride());
        ClearDebugConsoleCommand = new RelayCommand(_ => ClearDebugConsole());
        SaveMailPasswordsCommand = new RelayCommand(_ => SaveMailPasswords());
        ClearMailPasswordsCommand = new RelayCommand(_ => ClearMailPasswords());

        // Live quality updates come through this handler, and Dispose removes it again.
        _networkDetectionService.NetworkQualityUpdated += OnNetworkQualityUpdated;
        // Messages is a collection that the service owns, so the computed DebugMessageCount is
        // re-announced whenever it changes.
        _debugConsoleService.Messages.CollectionChanged += (_, _) => OnPropertyChanged(nameof(DebugMessageCount));

        // The call is not awaited. InitializeAsync catches and logs its own exceptions, so
        // construction finishes before loading completes.
        InitializeAsync();
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public string CurrentVersion =>
        $"{_updateService.CurrentVersion.Major}.{_updateService.CurrentVersion.Minor}.{_updateService.CurrentVersion.Build}";

    public string UpdatesStatusText
    {
        get => _updatesStatusText;
        private set => SetProperty(ref _updatesStatusText, value);
    }

    public ICommand CheckUpdatesCommand { get; }

    public bool IsRightClickBackEnabled
    {
        get => _isRightClickBackEnabled;
        set
        {
            // Writes through to the navigation preferences only when the value actually changed.
            if (!SetProperty(ref _isRightClickBackEnabled, value)) return;
            _navigationPreferences.RightClickBackEnabled = value;
        }
    }

    public ObservableCollection<string> AvailableServers { get; }

    public string CurrentServerAddress
    {
        get => _currentServerAddress;
        private set => SetProperty(ref _currentServerAddress, value);
    }

    public string SelectedServerAddress
    {
        get => _selectedServerAddress;
        set
        {
            // Re-runs CanExecute so the save button turns on or off as soon as the user picks a
            // different address.
            if (SetProperty(ref _selectedServerAddress, value))
                CommandManager.InvalidateRequerySuggested();
        }
    }

    public string ServerStatusText
    {
        get => _serverStatusText;
        private set => SetProperty(ref _serverStatusText, value);
    }

    public ICommand SaveServerCommand { get; }
    public ICommand ClearServerOverrideCommand { get; }

    public int PingMs
    {
        get => _pingMs;
        private set => SetProperty(ref _pingMs, value);
    }

    public int HopsToServer
    {
        get => _hopsToServer;
        private set => SetProperty(ref _hopsToServer, value);
    }

    public string NetworkType
    {
        get => _networkType;
        private set => SetProperty(ref _networkType, value);
    }

    public double NetworkLinkSpeedMbps
    {
        get => _networkLinkSpeedMbps;
        private set => SetProperty(ref _networkLinkSpeedMbps, value);
    }

    public int RealBandwidthMbps
    {
        get => _realBandwidthMbps;
        private set => SetProperty(ref _realBandwidthMbps, value);
    }

    public int RealLatencyMs
    {
        get => _realLatencyMs;
        private set => SetProperty(ref _realLatencyMs, value);
    }

    public string VfsNetworkType
    {
        get => _vfsNetworkType;
        private set => SetProperty(ref _vfsNetworkType, value);
    }

    public int NetworkQualityScore
    {
        get => _networkQualityScore;
        private set => SetProperty(ref _networkQualityScore, value);
    }

    public string RealSpeedMeasuredAt
    {
        get => _realSpeedMeasuredAt;
        private set => SetProperty(ref _realSpeedMeasuredAt, value);
    }

    public string DiagnosticsStatusText
    {
        get => _diagnosticsStatusText;
        private set => SetProperty(ref _diagnosticsStatusText, value);
    }

    public ICommand RefreshDiagnosticsCommand { get; }

    public int CacheFillPercent
    {
        get => _cacheFillPercent;
        private set => SetProperty(ref _cacheFillPercent, value);
    }

    public double CacheHitRatio
    {
        get => _cacheHitRatio;
        private set => SetProperty(ref _cacheHitRatio, value);
    }

    public string CacheStatusText
    {
        get => _cacheStatusText;
        private set => SetProperty(ref _cacheStatusText, value);
    }

    public ICommand RefreshCacheCommand { get; }
    public ICommand ClearCacheCommand { get; }

    public string ImapPassword
    {
        get => _imapPassword;
        set => SetProperty(ref _imapPassword, value);
    }

    public string SmtpPassword
    {
        get => _smtpPassword;
        set => SetProperty(ref _smtpPassword, value);
    }

    public string MailPasswordsStatus
    {
        get => _mailPasswordsStatus;
        set => SetProperty(ref _mailPasswordsStatus, value);
    }

    /// <summary>
    /// Queries storage on every read and keeps no cache. Code that changes the stored passwords
    /// must raise OnPropertyChanged for these two properties itself.
    /// </summary>
    public bool IsImapPasswordSaved => _secureStorageService.Retrieve("mail_imap_password") != null;
    public bool IsSmtpPasswordSaved => _secureStorageService.Retrieve("mail_smtp_password") != null;

    public ICommand SaveMailPasswordsCommand { get; }
    public ICommand ClearMailPasswordsCommand { get; }

    public ObservableCollection<DebugMessage> DebugMessages => _debugConsoleService.Messages;

    /// <summary>
    /// Computed from the service's collection, so it is re-announced both on CollectionChanged and
    /// after ClearDebugConsole.
    /// </summary>
    public int DebugMessageCount => _debugConsoleService.Messages.Count;

    public ICommand ClearDebugConsoleCommand { get; }

    private async Task InitializeAsync()
    {
        try
        {
            // Order matters. LoadCurrentServer picks its default from AvailableServers, and
            // diagnostics parse the resulting CurrentServerAddress.
            LoadServersFromConfiguration();
            LoadCurrentServer();
            // The two refreshes are awaited one after the other because both take IsBusy. Run side
            // by side, the second would find the flag set and return without doing anything.
            await RefreshDiagnosticsAsync();
            await RefreshCacheAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Ошибка инициализации SettingsViewModel (best-effort).");
        }
    }

    private void LoadServersFromConfiguration()
    {
        try
        {
            AvailableServers.Clear();

            // A missing section yields null and is turned into an empty array, so the loop below
            // simply adds nothing.
            var fromConfig = _configuration.GetSection("ApiSettings:KnownServers").Get<string[]>() ?? Array.Empty<string>();
            // Blank entries are dropped and the rest are trimmed before Distinct. For example, ["
            // a ", "a", ""] becomes ["a"]. Distinct compares ordinally, so differently cased
            // duplicates are both kept.
            foreach (var value in fromConfig
                         .Where(x => !string.IsNullOrWhiteSpace(x))
                         .Select(x => x.Trim())
                         .Distinct())
            {
                AvailableServers.Add(value);
            }

            // With no usable known servers, the single BaseUrl becomes the only choice, provided
            // it is non-blank.
            if (AvailableServers.Count == 0)
            {
                var def = _configuration["ApiSettings:BaseUrl"];
                if (!string.IsNullOrWhiteSpace(def))
                    AvailableServers.Add(def.Trim());
            }
        }
        catch (Exception ex)
        {
            // If reading the section throws, the list is rebuilt from BaseUrl alone, so a
            // partially filled list is not left behind.
            _logger.LogDebug(ex, "Не удалось прочитать ApiSettings:KnownServers, используем ApiSettings:BaseUrl.");
            AvailableServers.Clear();
            var def = _configuration["ApiSettings:BaseUrl"];
            if (!string.IsNullOrWhiteSpace(def))
                AvailableServers.Add(def.Trim());
        }
    }

    private void LoadCurrentServer()
    {
        // Falls back in order: the first known server, then the trimmed BaseUrl, then the dash
        // placeholder when both are empty.
        var defaultAddress = AvailableServers.FirstOrDefault() ?? (_configuration["ApiSettings:BaseUrl"] ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(defaultAddress))
            defaultAddress = "—";

        var stored = _secureStorageService.Retrieve(ApiBaseUrlOverrideKey);
        // A non-blank stored override always wins over the configured default.
        var effective = !string.IsNullOrWhiteSpace(stored) ? stored!.Trim() : defaultAddress;

        CurrentServerAddress = effective;
        // The selection can only show an entry from the list. If the override is not among the
        // known servers, the default is selected instead, and CanSaveServerOverride then reports a
        // difference from the current address.
        SelectedServerAddress = AvailableServers.Contains(effective) ? effective : defaultAddress;
        ServerStatusText = string.IsNullOrWhiteSpace(stored)
            ? "Используется адрес по умолчанию (из конфигурации)."
            : "Используется сохранённый адрес (override).";
    }

    private async Task CheckUpdatesAsync()
    {
        if (IsBusy) return;
        IsBusy = true;

        try
        {
            // A download finished by an earlier run is installed straight away, without checking
            // again. The return still passes through finally, so IsBusy is reset.
            if (_updateService.Status == UpdateStatus.ReadyToInstall)
            {
                UpdatesStatusText = "Установка обновления...";
                _logger.LogInformation("Обновление уже скачано, применяем и перезапускаем...");
                await _updateService.ApplyUpdateAndRestartAsync();
                return;
            }

            UpdatesStatusText = "Проверка обновлений...";
            var hasUpdate = await _updateService.CheckForUpdatesAsync();

            // Both a true result and a non-null version are required before downloading. Otherwise
            // the status reads as no update.
            if (hasUpdate && _updateService.AvailableVersion != null)
            {
                UpdatesStatusText = $"Скачивание обновления {_updateService.AvailableVersion}...";
                _logger.LogInformation("Найдено обновление {Version}, начинаем скачивание...", _updateService.AvailableVersion);

                var downloaded = await _updateService.DownloadUpdateAsync();

                if (downloaded)
                {
                    UpdatesStatusText = "Установка обновления...";
                    _logger.LogInformation("Обновление скачано, применяем и перезапускаем...");
                    // Checking, downloading and applying all happen in this one command, so a
                    // successful check leads straight to a restart.
                    await _updateService.ApplyUpdateAndRestartAsync();
                }
                else
                {
                    UpdatesStatusText = "Не удалось скачать обновление.";
                }
            }
            else
            {
                UpdatesStatusText = "Нет обновлений.";
            }
        }
        catch (Exception ex)
        {
            // Any failure in check, download or apply ends up here, and only a generic status text
            // is shown to the user.
            _logger.LogDebug(ex, "Ошибка проверки/установки обновлений.");
            UpdatesStatusText = "Ошибка проверки обновлений.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanSaveServerOverride()
    {
        if (string.IsNullOrWhiteSpace(SelectedServerAddress))
            return false;

        return !string.Equals(SelectedServerAddress.Trim(), CurrentServerAddress?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private void SaveServerOverride()
    {
        if (string.IsNullOrWhiteSpace(SelectedServerAddress))
            return;

        try
        {
            // Only the stored value changes here. The status and snackbar texts tell the user that
            // a restart is needed to apply it.
            _secureStorageService.Save(ApiBaseUrlOverrideKey, SelectedServerAddress.Trim());
            CurrentServerAddress = SelectedServerAddress.Trim();
            ServerStatusText = "Адрес сохранён. Для применения требуется перезапуск приложения.";
            _snackbar.Enqueue("Адрес сервера сохранён. Перезапустите приложение для применения.");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Не удалось сохранить адрес сервера.");
            _snackbar.Enqueue("Не удалось сохранить адрес сервера.");
        }
    }

    private void ClearServerOverride()
    {
        try
        {
            _secureStorageService.Delete(ApiBaseUrlOverrideKey);
            // Re-derives the current address, selection and status text from configuration now
            // that the override is gone.
            LoadCurrentServer();
            _snackbar.Enqueue("Сохранённый адрес сервера сброшен (override удалён).");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Не удалось сбросить override адреса сервера.");
            _snackbar.Enqueue("Не удалось сбросить override адреса сервера.");
        }
    }

    private void ClearDebugConsole()
    {
        _debugConsoleService.Clear();
        // Raised explicitly in addition to the CollectionChanged handler, so the count updates
        // even if the service's clearing does not raise that event.
        OnPropertyChanged(nameof(DebugMessageCount));
    }

    private void SaveMailPasswords()
    {
        try
        {
            var saved = 0;
            // Empty fields are skipped, so a password that is already stored stays unchanged when
            // the user leaves that box blank.
            if (!string.IsNullOrEmpty(ImapPassword))
            {
                _secureStorageService.Save("mail_imap_password", ImapPassword);
                saved++;
            }
            if (!string.IsNullOrEmpty(SmtpPassword))
            {
                _secureStorageService.Save("mail_smtp_password", SmtpPassword);
                saved++;
            }

            // The input boxes are cleared after saving, so the plain passwords no longer stay in
            // these properties.
            ImapPassword = string.Empty;
            SmtpPassword = string.Empty;
            OnPropertyChanged(nameof(IsImapPasswordSaved));
            OnPropertyChanged(nameof(IsSmtpPasswordSaved));
            // The count decides the message. With 0 saved, the user is asked to enter at least one
            // password.
            MailPasswordsStatus = saved > 0
                ? $"Сохранено паролей: {saved}. Пароли зашифрованы в Windows DPAPI."
                : "Введите хотя бы один пароль.";
            // The snackbar shows the count in every case that did not throw.
            _snackbar.Enqueue($"Почтовые пароли сохранены ({saved}).");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при сохранении почтовых паролей");
            MailPasswordsStatus = "Ошибка сохранения паролей.";
            _snackbar.Enqueue("Не удалось сохранить почтовые пароли.");
        }
    }

    private void ClearMailPasswords()
    {
        try
        {
            _secureStorageService.Delete("mail_imap_password");
            _secureStorageService.Delete("mail_smtp_password");
            ImapPassword = string.Empty;
            SmtpPassword = string.Empty;
            OnPropertyChanged(nameof(IsImapPasswordSaved));
            OnPropertyChanged(nameof(IsSmtpPasswordSaved));
            MailPasswordsStatus = "Пароли удалены.";
            _snackbar.Enqueue("Почтовые пароли удалены.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при удалении почтовых паролей");
            // A failed delete updates only the status text and shows no snackbar.
            MailPasswordsStatus = "Ошибка удаления паролей.";
        }
    }

    private async Task RefreshDiagnosticsAsync(bool forceNetworkRefresh = false)
    {
        if (IsBusy) return;
        IsBusy = true;
        DiagnosticsStatusText = "Обновление диагностики...";

        try
        {
            // Diagnostics always target the address shown as current, which may be a saved
            // override rather than the configured one.
            var host = TryExtractHost(CurrentServerAddress);
            var port = TryExtractPort(CurrentServerAddress);

            // Can take up to 30 hops times 800 ms, about 24 seconds, when the server never
            // answers. IsBusy stays set for that whole time.
            HopsToServer = await TryGetHopCountAsync(host, port, maxHops: 30, timeoutMs: 800);

            var nic = TryGetActiveNetworkInterface();
            NetworkType = nic != null ? DescribeNetworkInterfaceType(nic.NetworkInterfaceType) : "—";
            // NetworkInterface.Speed is in bits per second, so 1,000,000,000 becomes 1000 Mbps.
            // Without a suitable adapter the value is 0.
            NetworkLinkSpeedMbps = nic != null ? Math.Round(nic.Speed / 1_000_000d, 0) : 0;

            // The inner try lets a failed speed measurement still end with "Готово." while keeping
            // the hop and adapter results. On failure, PingMs is set to -1 while the other values
            // drop to 0.
            try
            {
                DiagnosticsStatusText = forceNetworkRefresh
                    ? "Измерение скорости обмена с сервером..."
                    : "Загрузка данных о скорости...";
                var quality = await _networkDetectionService.GetNetworkQualityAsync(forceNetworkRefresh);
                RealBandwidthMbps = quality.BandwidthMbps;
                RealLatencyMs = quality.LatencyMs;
                PingMs = quality.LatencyMs;
                VfsNetworkType = quality.NetworkType.ToString();
                NetworkQualityScore = quality.QualityScore;
                RealSpeedMeasuredAt = quality.MeasuredAt.ToLocalTime().ToString("HH:mm:ss dd.MM");
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Не удалось измерить скорость обмена с сервером");
                RealBandwidthMbps = 0;
                RealLatencyMs = 0;
                PingMs = -1;
                VfsNetworkType = "Ошибка замера";
                NetworkQualityScore = 0;
                RealSpeedMeasuredAt = "ошибка";
            }

            DiagnosticsStatusText = "Готово.";
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Ошибка диагностики подключения.");
            DiagnosticsStatusText = "Ошибка диагностики.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string TryExtractHost(string serverAddress)
    {
        try
        {
            if (Uri.TryCreate(serverAddress, UriKind.Absolute, out var abs))
            {
                return abs.Host;
            }
        }
        catch
        {
            // ignore
        }

        if (Uri.TryCreate($"http://{serverAddress}", UriKind.Absolute, out var uri))
        {
            return uri.Host;
        }

        return serverAddress;
    }

    private static int TryExtractPort(string serverAddress)
    {
        try
        {
            if (Uri.TryCreate(serverAddress, UriKind.Absolute, out var abs) && abs.Port > 0)
            {
                return abs.Port;
            }
        }
        catch
        {
            // ignore
        }

        if (Uri.TryCreate($"http://{serverAddress}", UriKind.Absolute, out var uri) && uri.Port > 0)
        {
            return uri.Port;
        }

        return 4454;
    }

    /// <summary>
    /// Finds the smallest TTL at which a TCP connection to the server completes within timeoutMs,
    /// and returns -1 when the host has no IPv4 address, DNS fails or no TTL up to maxHops
    /// succeeds.
    /// </summary>
    private static async Task<int> TryGetHopCountAsync(string host, int serverPort, int maxHops, int timeoutMs)
    {
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host);
            // Only IPv4 addresses are tried, because the socket below is created for InterNetwork.
            var serverIp = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (serverIp is null) return -1;

            for (var ttl = 1; ttl <= maxHops; ttl++)
            {
                try
                {
                    // A new socket is created for each TTL and disposed at the end of the
                    // iteration, which also abandons a connect attempt that is still pending.
                    using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, ttl);
                    socket.Blocking = false;

                    var endpoint = new IPEndPoint(serverIp, serverPort);
                    var connect = socket.ConnectAsync(endpoint);
                    var finished = await Task.WhenAny(connect, Task.Delay(timeoutMs));
                    // A timeout moves on to the next TTL. A connect that completed but failed also
                    // falls through to the next TTL.
                    if (!ReferenceEquals(finished, connect)) continue;
                    if (connect.IsCompletedSuccessfully) return ttl;
                }
                catch (SocketException)
                {
                    // TTL exceeded / host unreachable на ранних ttl — продолжаем
                }
            }
        }
        catch
        {
            // ignore
        }

        return -1;
    }

    /// <summary>
    /// Returns the first interface, in the order the system lists them, that is up, is not loopback
    /// and has an IPv4 gateway. It returns null when none qualifies or enumeration throws.
    /// </summary>
    private static NetworkInterface TryGetActiveNetworkInterface()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                var ip = nic.GetIPProperties();
                var hasIpv4Gateway = ip.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                if (hasIpv4Gateway) return nic;
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    /// <summary>
    /// Only three adapter types get friendly names; any other type shows its enum name.
    /// </summary>
    private static string DescribeNetworkInterfaceType(NetworkInterfaceType type) =>
        type switch
        {
            NetworkInterfaceType.Wireless80211 => "Wi‑Fi",
            NetworkInterfaceType.Ethernet => "Ethernet",
            NetworkInterfaceType.GigabitEthernet => "Ethernet (Gigabit)",
            _ => type.ToString()
        };

    /// <summary>
    /// The event can arrive off the UI thread, so the updates are marshalled through the
    /// dispatcher. Invoke blocks the caller until they are applied, and nothing is updated when
    /// there is no current Application. The mapping must match the one in RefreshDiagnosticsAsync.
    /// </summary>
    private void OnNetworkQualityUpdated(object sender, NetworkQuality quality)
    {
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            RealBandwidthMbps = quality.BandwidthMbps;
            RealLatencyMs = quality.LatencyMs;
            PingMs = quality.LatencyMs;
            VfsNetworkType = quality.NetworkType.ToString();
            NetworkQualityScore = quality.QualityScore;
            RealSpeedMeasuredAt = quality.MeasuredAt.ToLocalTime().ToString("HH:mm:ss dd.MM");
        });
    }

    public void Dispose()
    {
        _networkDetectionService.NetworkQualityUpdated -= OnNetworkQualityUpdated;
    }

    private async Task RefreshCacheAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        CacheStatusText = "Обновление статистики кэша...";

        try
        {
            var stats = await _cacheService.GetCacheStatisticsAsync();
            CacheHitRatio = Math.Round(stats.HitRatio, 3);

            // Used space is the sum of the memory and local tiers. The capacity comes from
            // configuration, and the defaults apply when the keys are absent.
            var usedBytes = stats.L1Memory.SizeBytes + stats.L2Local.SizeBytes;
            var l1Mb = _configuration.GetValue("VFS:Cache:L1MemoryCacheSizeMB", 256);
            var l2Mb = _configuration.GetValue("VFS:Cache:L2LocalCacheSizeMB", 2048);
            // The 1024L factors make the multiplication long, so that large MB settings cannot
            // overflow int.
            var totalBytes = (l1Mb + l2Mb) * 1024L * 1024L;
            // With the defaults, 256 + 2048 = 2304 MB = 2,415,919,104 bytes. A used size of
            // 1,207,959,552 bytes gives 50. Clamp keeps an over-full cache at 100, and zero
            // capacity gives 0.
            CacheFillPercent = totalBytes > 0
                ? (int)Math.Clamp(Math.Round(usedBytes / (double)totalBytes * 100), 0, 100)
                : 0;
            CacheStatusText = "Готово.";
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Ошибка получения статистики кэша.");
            CacheStatusText = "Ошибка статистики кэша.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ClearCacheAsync()
    {
        // The flag is checked before the confirmation dialog but set only after the user confirms,
        // so declining leaves no busy state behind.
        if (IsBusy) return;
        var confirmed = await _dialogService.ShowConfirmationDialogAsync(
            "Удалить локальный кэш файлов VFS (память и диск)? При следующем открытии данные загрузятся с сервера.",
            "Очистить кэш");
        if (!confirmed) return;

        IsBusy = true;
        CacheStatusText = "Очистка кэша...";
        try
        {
            // The hierarchical cache is cleared first, then the VFS service's own caches. An
            // exception from either stops the rest and is reported once.
            await _cacheService.ClearAllAsync();
            await _vfsService.InvalidateAllCachesAsync();
            _snackbar.Enqueue("Локальный кэш очищен.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка очистки кэша из настроек.");
            CacheStatusText = "Ошибка очистки кэша.";
            _snackbar.Enqueue("Не удалось очистить кэш.");
        }
        finally
        {
            IsBusy = false;
        }

        // Runs after finally has reset IsBusy, because RefreshCacheAsync would otherwise return at
        // once. It runs whether clearing succeeded or failed, and its outcome sets the final
        // CacheStatusText.
        await RefreshCacheAsync();
    }
}
