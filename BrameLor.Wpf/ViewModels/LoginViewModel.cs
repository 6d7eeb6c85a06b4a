/*
 * Drives the sign-in screen. It takes an email and the password from the bound PasswordBox, asks
 * the auth service for a token, records the remember-me choice and the email in secure storage,
 * and hands the token to the token service. Both the password path and the start-up path through
 * TrySignInWithStoredTokenAsync end in CompleteSignInAsync, which brings up licence and VFS,
 * SignalR and notifications, refreshes the role-based UI and opens the main dashboard. On
 * construction LoadRememberedUser restores the flag, the token and the email, and rewrites the
 * stored flag to "False" whenever a piece it depends on cannot be read. The _isExecuting flag
 * keeps the command disabled while a login runs.
 */
using BrameLor.Application.Authentication.Common;
using System;
using System.Windows.Controls;
using System.Windows.Input;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.VFS;
using BrameLor.Wpf.ViewModels.Communication;
using BrameLor.Wpf.Services.SignalR;
using Microsoft.Extensions.Logging;
using BrameLor.Wpf.Services.Licensing;
using MaterialDesignThemes.Wpf;

namespace BrameLor.Wpf.ViewModels;

public class LoginViewModel : ViewModelBase
{
    private readonly IAuthService _authService;
    private readonly ISecureStorageService _secureStorageService;
    private readonly ITokenService _tokenService;
    private readonly INavigationService _navigationService;
    private readonly IVFSService _vfsService;
    private readonly SignalRService _signalRService;
    private readonly NotificationsViewModel _notificationsViewModel;
    private readonly MainViewModel _mainViewModel;
    private readonly ILogger<LoginViewModel> _logger;
    private readonly ILicenseStatusStore _licenseStore;
    private readonly ILicenseApiClient _licenseApi;
    private readonly ISnackbarMessageQueue _snackbar;

    private const string AuthTokenKey = "AuthToken";
    private const string OfflineTicketKey = "OfflineTicket";

    private string _email = string.Empty;
    /// <summary>
    /// Every change re-evaluates the command so the button enables as soon as the email and
    /// password are both filled. The setter dereferences LoginCommand, so Email must not be
    /// assigned before the constructor has created the command.
    /// </summary>
    public string Email
    {
        get => _email;
        set
        {
            _email = value;
            OnPropertyChanged(nameof(Email));
            ((AsyncRelayCommand<PasswordBox>)LoginCommand).RaiseCanExecuteChanged();
        }
    }
    private string _accessToken = string.Empty;
    /// <summary>
    /// Holds the last token, either from a password login or restored from the token service in
    /// LoadRememberedUser.
    /// </summary>
    public string AccessToken
    {
        get => _accessToken;
        set => SetProperty(ref _accessToken, value);
    }
    private string _errorMessage = string.Empty;
    public string ErrorMessage
    {
        get => _errorMessage;
        set { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); }
    }
    private bool _rememberMe;
    public bool RememberMe
    {
        get => _rememberMe;
        set { _rememberMe = value; OnPropertyChanged(nameof(RememberMe)); }
    }

    /// <summary>
    /// The command parameter is the PasswordBox itself, and both CanLogin and Login read its
    /// Password property directly.
    /// </summary>
    public ICommand LoginCommand { get; }

    public LoginViewModel(IAuthService authService,
        ISecureStorageService secureStorageService,
        ITokenService tokenService,
        INavigationService navigationService,
        IVFSService vfsService,
        SignalRService signalRService,
        NotificationsViewModel notificationsViewModel,
        MainViewModel mainViewModel,
        ILogger<LoginViewModel> logger,
        ILicenseStatusStore licenseStore,
        ILicenseApiClient licenseApi,
        ISnackbarMessageQueue snackbar)
    {
        _authService = authService;
        _secureStorageService = secureStorageService;
        _tokenService = tokenService;
        _navigationService = navigationService;
        _vfsService = vfsService;
        _signalRService = signalRService;
        _notificationsViewModel = notificationsViewModel;
        _mainViewModel = mainViewModel;
        _logger = logger;
        _licenseStore = licenseStore;
        _licenseApi = licenseApi;
        _snackbar = snackbar;
        // The command is created before LoadRememberedUser runs because restoring a saved email
        // goes through the Email setter, which casts and calls LoginCommand.
        LoginCommand = new AsyncRelayCommand<PasswordBox>(Login, CanLogin);
        
        LoadRememberedUser();
    }

    /// <summary>
    /// True from just before the auth request until the finally block in Login, so CanLogin rejects
    /// a second click while a login is in flight.
    /// </summary>
    private bool _isExecuting;

    /// <summary>
    /// Requires a non-blank email, a non-null PasswordBox with a non-blank password, and no login
    /// already running. For example, an email of only spaces returns false.
    /// </summary>
    private bool CanLogin(PasswordBox passwordBox)
    {
        if (string.IsNullOrWhiteSpace(Email)) return false;
        if (passwordBox == null) return false;
        if (string.IsNullOrWhiteSpace(passwordBox.Password)) return false;
        if (_isExecuting) return false; // Don't allow login if already executing
        return true;
    }

    private async Task Login(PasswordBox passwordBox)
    {
        if (passwordBox == null)
        {
            ErrorMessage = "Произошла внутренняя ошибка: не удалось получить пароль.";
            return;
        }
        // The flag is set and the change raised before the first await, so the button is disabled
        // while the request is pending.
        _isExecuting = true;
        ((AsyncRelayCommand<PasswordBox>)LoginCommand).RaiseCanExecuteChanged();
        ErrorMessage = null;
        try
        {
            // A null result means the server refused the credentials. Transport and other failures
            // arrive as exceptions and are handled by the catch below.
            AuthenticationResult? result = await _authService.LoginAsync(Email, passwordBox.Password);

            if (result != null)
            {
                // RememberMe is stored as bool.ToString(), that is "True" or "False", which is the
                // form LoadRememberedUser parses back with bool.TryParse.
                AccessToken = result.AccessToken;
                Console.WriteLine($"DEBUG: LoginViewModel - получен токен (длина: {AccessToken?.Length ?? 0})");

                // Всегда сохраняем состояние RememberMe,
                // чтобы отсутствие underlying-данных в любом случае можно было корректно проверить при следующем запуске.
                _secureStorageService.Save("remember_me", RememberMe.ToString());
                Console.WriteLine($"DEBUG: LoginViewModel - сохранено remember_me: {RememberMe}");

                // Delegate token handling to the centralized TokenService
                _tokenService.SetAccessToken(AccessToken, RememberMe);
                Console.WriteLine($"DEBUG: LoginViewModel - токен установлен через TokenService (persist: {RememberMe})");

                // The email is kept only with remember-me. Otherwise it is deleted, so the next
                // start does not prefill an old address.
                if (RememberMe)
                {
                    _secureStorageService.Save("user_email", Email);
                    Console.WriteLine($"DEBUG: LoginViewModel - сохранен email: {Email}");
                }
                else
                {
                    // Explicitly delete the email when "Remember me" is unchecked
                    _secureStorageService.Delete("user_email");
                    Console.WriteLine($"DEBUG: LoginViewModel - очищен email из хранилища");
                }

                // Runs only after storage is updated. Anything CompleteSignInAsync lets escape
                // lands in the catch below and is shown as ErrorMessage.
                await CompleteSignInAsync();
            }
            else
            {
                // Falls back to a generic wrong-credentials text when the auth service gives no
                // message of its own.
                ErrorMessage = string.IsNullOrWhiteSpace(_authService.LastLoginFailureUserMessage)
                    ? "Неверный email или пароль."
                    : _authService.LastLoginFailureUserMessage;
            }

        }
        catch (Exception ex)
        {
            ErrorMessage = "Произошла ошибка: " + ex.Message;
        }
        finally
        {
            // The finally block re-enables the command whether the login succeeded, failed or
            // threw.
            _isExecuting = false;
            ((AsyncRelayCommand<PasswordBox>)LoginCommand).RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Sign-in with what the last session left: the stored token (GET api/auth/me), else Windows
    /// SSO, else offline the offline ticket. Called once at start; on success the session begins
    /// as after a password sign-in.
    /// </summary>
    public async Task TrySignInWithStoredTokenAsync()
    {
        try
        {
            // A false result leaves the user on the login page with no message. Only true
            // continues into the same completion steps as a password login.
            if (await _authService.ValidateTokenAsync())
                await CompleteSignInAsync();
        }
        catch (Exception ex)
        {
            // A timeout or any other failure leaves the user on the login page.
            _logger.LogWarning(ex, "LoginViewModel: вход по сохранённому токену не выполнен");
        }
    }

    /// <summary>
    /// The steps after a token is in hand, in a fixed order: licence and drive, real-time link,
    /// notifications, role-based UI, then the home dashboard.
    /// </summary>
    private async Task CompleteSignInAsync()
    {
        // Лицензия + VFS: обновляем статус лицензии и запускаем VFS при наличии лицензии.
        try
        {
            // The bootstrap result goes to the main view model so it can react to the licence and
            // VFS outcome. A failure here is logged and the later steps still run.
            _logger.LogInformation("LoginViewModel: обновление лицензии и запуск VFS");
            VfsBootstrapResult vfsResult =
                await LicenseSessionBootstrap.RefreshAndStartVfsIfLicensedAsync(
                    _licenseStore,
                    _licenseApi,
                    _vfsService,
                    _snackbar,
                    _logger);
            _mainViewModel?.HandleVfsBootstrapResult(vfsResult);
            _logger.LogInformation("LoginViewModel: лицензия/VFS обработаны ({Status})", vfsResult.Status);
        }
        catch (Exception vfsEx)
        {
            // Each of the three stages catches its own failure, so a broken stage is logged and
            // the next one still runs. Only the role refresh and the navigation at the end can
            // throw to the caller.
            _logger.LogWarning(vfsEx, "LoginViewModel: Ошибка при запуске VFS, продолжаем без VFS");
        }

        // Инициализируем SignalR для real-time обновлений явным await.
        try
        {
            _logger.LogInformation("LoginViewModel: Запуск SignalR после успешной аутентификации");
            // Awaited rather than fired off, so notification setup starts only after the SignalR
            // start attempt has finished.
            await _signalRService.StartAsync();
            _logger.LogInformation("LoginViewModel: SignalR успешно запущен");
        }
        catch (Exception signalREx)
        {
            _logger.LogWarning(signalREx, "LoginViewModel: Ошибка при запуске SignalR, продолжаем без SignalR");
        }

        // Инициализируем NotificationsViewModel после успешной аутентификации
        try
        {
            _logger.LogInformation("LoginViewModel: Инициализация NotificationsViewModel после успешной аутентификации");
            // Notifications are initialised only after a token is in hand, and are skipped on
            // failure without blocking navigation.
            await _notificationsViewModel.InitializeAsync();
            _logger.LogInformation("LoginViewModel: NotificationsViewModel успешно инициализирован");
        }
        catch (Exception notifEx)
        {
            _logger.LogWarning(notifEx, "LoginViewModel: Ошибка при инициализации NotificationsViewModel, продолжаем без уведомлений");
        }

        // Обновляем UI, зависящий от роли, до переключения на главный экран.
        _mainViewModel.RefreshRoleBasedUi();

        // Переходим на главный дашборд.
        _navigationService.NavigateTo<MainDashboardViewModel>();
    }

    /// <summary>
    /// Restores state in three dependent steps: the flag, then the token, then the email. Each
    /// later step runs only while RememberMe is still true. For example, if "remember_me" is "True"
    /// but the token service returns nothing, RememberMe becomes false, the stored flag is
    /// rewritten to "False", and the email step is skipped, leaving Email empty.
    /// </summary>
    private void LoadRememberedUser()
    {
        bool rememberMeValue = false;
        try
        {
            string? rememberMeStr = _secureStorageService.Retrieve("remember_me");
            // A missing or unparsable value makes TryParse return false, and the out value is
            // false, so the box starts unchecked. "True" and "true" both parse as true.
            bool.TryParse(rememberMeStr, out rememberMeValue);
        }
        catch (Exception ex)
        {
            // В случае ошибки чтения — считаем галочку неактивной и приводим состояние хранилища к безопасному значению.
            RememberMe = false;
            // A read failure also rewrites the stored flag, so the next start begins from a known
            // "False" value.
            _secureStorageService.Save("remember_me", "False");
            Console.WriteLine($"DEBUG: LoginViewModel.LoadRememberedUser - ошибка чтения remember_me: {ex.Message}, состояние сброшено");
            return;
        }

        RememberMe = rememberMeValue;
        Console.WriteLine($"DEBUG: LoginViewModel.LoadRememberedUser - remember_me: {rememberMeValue}");

        if (RememberMe)
        {
            try
            {
                // The token comes from the token service, which decides where a persisted token
                // lives, rather than from secure storage directly.
                string? rememberedToken = _tokenService.GetAccessToken();
                Console.WriteLine($"DEBUG: LoginViewModel.LoadRememberedUser - токен из TokenService: {(string.IsNullOrEmpty(rememberedToken) ? "null" : "получен")}");

                if (!string.IsNullOrEmpty(rememberedToken))
                {
                    AccessToken = rememberedToken;
                    Console.WriteLine("DEBUG: LoginViewModel.LoadRememberedUser - токен загружен в AccessToken");
                    // Токен из TokenService — устанавливаем в HttpClient.
                    _authService.SetAccessToken(rememberedToken);
                    Console.WriteLine("DEBUG: LoginViewModel.LoadRememberedUser - токен установлен в заголовок HttpClient");
                }
                else
                {
                    // RememberMe=true, но токена нет — приводим состояние к безопасному значению.
                    RememberMe = false;
                    _secureStorageService.Save("remember_me", "False");
                    Console.WriteLine("DEBUG: LoginViewModel.LoadRememberedUser - токен отсутствует при remember_me=true, состояние сброшено");
                }
            }
            catch (Exception ex)
            {
                // Any failure while fetching the token is treated like a missing token and clears
                // the flag.
                RememberMe = false;
                _secureStorageService.Save("remember_me", "False");
                Console.WriteLine($"DEBUG: LoginViewModel.LoadRememberedUser - ошибка получения токена: {ex.Message}, состояние сброшено");
            }
        }
        else
        {
            Console.WriteLine("DEBUG: LoginViewModel.LoadRememberedUser - remember_me = false, токен не загружается");
        }

        // RememberMe is checked again because the token step above may have just reset it.
        if (RememberMe)
        {
            try
            {
                string? rememberedEmail = _secureStorageService.Retrieve("user_email");
                Console.WriteLine($"DEBUG: LoginViewModel.LoadRememberedUser - сохраненный email: {rememberedEmail}");

                if (!string.IsNullOrEmpty(rememberedEmail))
                {
                    // Assigning through the property also re-evaluates LoginCommand, so the button
                    // reflects the prefilled email.
                    Email = rememberedEmail;
                    Console.WriteLine($"DEBUG: LoginViewModel.LoadRememberedUser - email загружен: {Email}");
                }
                else
                {
                    // Если email не сохранён, но RememberMe=true, приводим состояние к безопасному значению.
                    RememberMe = false;
                    _secureStorageService.Save("remember_me", "False");
                    Console.WriteLine("DEBUG: LoginViewModel.LoadRememberedUser - email отсутствует при remember_me=true, состояние сброшено");
                }
            }
            catch (Exception ex)
            {
                RememberMe = false;
                _secureStorageService.Save("remember_me", "False");
                Console.WriteLine($"DEBUG: LoginViewModel.LoadRememberedUser - ошибка чтения email: {ex.Message}, состояние сброшено");
            }
        }
        else
        {
            Console.WriteLine("DEBUG: LoginViewModel.LoadRememberedUser - remember_me = false, email не загружается");
        }
    }
}
