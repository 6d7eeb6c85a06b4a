using System.Windows.Input;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Wpf.Configuration;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.SignalR;
using BrameLor.Wpf.Services.VFS;
using BrameLor.Wpf.ViewModels.Communication;
using BrameLor.Wpf.ViewModels.Dialogs;
using BrameLor.Wpf.ViewModels.Mail;
using BrameLor.Wpf.ViewModels.Projects;
using BrameLor.Wpf.ViewModels.Reports;
using BrameLor.Wpf.ViewModels.Tasks;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Options;

namespace BrameLor.Wpf.ViewModels;

/// <summary>
/// The shell: MainWindow's DataContext. It shows the navigation service's current page, holds the
/// sidebar, notifications, mobile-link and snackbar, opens a task's detail over the current page,
/// and ends the session on sign-out or when the server rejects the token.
/// </summary>
public class MainViewModel : ViewModelBase
{
    private readonly INavigationService _navigationService;
    private readonly Func<TaskDetailViewModel> _taskDetailViewModelFactory;
    private readonly IProjectSnapshotCache _projectSnapshotCache;
    private readonly IFileService _fileService;
    private readonly IAuthService _authService;
    private readonly ICurrentUserService _currentUserService;
    private readonly SignalRService _signalRService;
    private readonly Func<BugReportDialogViewModel> _bugReportDialogFactory;
    private TaskDetailViewModel? _taskDetailViewModel;
    private bool _isSignedIn;
    private bool _isAnalyticsVisible;
    private string _userDisplayName = string.Empty;

    public MainViewModel(
        INavigationService navigationService,
        ProjectsNavigationViewModel navigationViewModel,
        NotificationsViewModel notificationsViewModel,
        MobileAppLinkViewModel mobileAppLinkViewModel,
        ISnackbarMessageQueue snackbarMessageQueue,
        Func<TaskDetailViewModel> taskDetailViewModelFactory,
        IProjectSnapshotCache projectSnapshotCache,
        IFileService fileService,
        IAuthService authService,
        ICurrentUserService currentUserService,
        ISessionGate sessionGate,
        SignalRService signalRService,
        IOptions<MobileAppSettings> mobileAppSettings,
        Func<BugReportDialogViewModel> bugReportDialogFactory)
    {
        _navigationService = navigationService;
        NavigationViewModel = navigationViewModel;
        NotificationsViewModel = notificationsViewModel;
        MobileAppLinkViewModel = mobileAppLinkViewModel;
        SnackbarMessageQueue = snackbarMessageQueue;
        _taskDetailViewModelFactory = taskDetailViewModelFactory;
        _projectSnapshotCache = projectSnapshotCache;
        _fileService = fileService;
        _authService = authService;
        _currentUserService = currentUserService;
        _signalRService = signalRService;
        _bugReportDialogFactory = bugReportDialogFactory;

        MobileAppLinkViewModel.Configure(mobileAppSettings.Value.Url);

        GoBackCommand = new RelayCommand(_ => _navigationService.GoBack(), _ => IsSignedIn && _navigationService.CanGoBack);
        GoForwardCommand = new RelayCommand(_ => _navigationService.GoForward(), _ => IsSignedIn && _navigationService.CanGoForward);
        NavigateToDashboardCommand = new RelayCommand(_ => _navigationService.NavigateTo<MainDashboardViewModel>());
        NavigateToTasksCommand = new RelayCommand(_ => _navigationService.NavigateTo<TasksViewModel>());
        NavigateToAnalyticsCommand = new RelayCommand(_ => _navigationService.NavigateTo<AnalyticsViewModel>());
        NavigateToMailCommand = new RelayCommand(_ => _navigationService.NavigateTo<MailRegistrationViewModel>());
        NavigateToSettingsCommand = new RelayCommand(_ => _navigationService.NavigateTo<SettingsViewModel>());
        NavigateToHelpCommand = new RelayCommand(_ => _navigationService.NavigateTo<HelpViewModel>());
        LogoutCommand = new RelayCommand(_ => EndSession());
        ReportBugCommand = new AsyncRelayCommand(ShowBugReportDialogAsync);

        _navigationService.CurrentViewModelChanged += OnCurrentViewModelChanged;
        // A server 401 closes the gate (AuthenticationDelegatingHandler); the session then ends here.
        sessionGate.SessionClosed += () => System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(EndSession));
    }

    public ViewModelBase CurrentViewModel => _navigationService.CurrentViewModel;

    public ProjectsNavigationViewModel NavigationViewModel { get; }

    public NotificationsViewModel NotificationsViewModel { get; }

    public MobileAppLinkViewModel MobileAppLinkViewModel { get; }

    public ISnackbarMessageQueue SnackbarMessageQueue { get; }

    /// <summary>The task detail shown over the current page, or null.</summary>
    public TaskDetailViewModel? TaskDetailViewModel
    {
        get => _taskDetailViewModel;
        private set => SetProperty(ref _taskDetailViewModel, value);
    }

    /// <summary>True between a sign-in and the end of the session; the menu shows only then.</summary>
    public bool IsSignedIn
    {
        get => _isSignedIn;
        private set => SetProperty(ref _isSignedIn, value);
    }

    public bool IsAnalyticsVisible
    {
        get => _isAnalyticsVisible;
        private set => SetProperty(ref _isAnalyticsVisible, value);
    }

    public string UserDisplayName
    {
        get => _userDisplayName;
        private set => SetProperty(ref _userDisplayName, value);
    }

    public bool IsWinFspDialogPending { get; private set; }

    public bool IsWinFspTrayBalloonPending { get; private set; }

    public ICommand GoBackCommand { get; }
    public ICommand GoForwardCommand { get; }
    public ICommand NavigateToDashboardCommand { get; }
    public ICommand NavigateToTasksCommand { get; }
    public ICommand NavigateToAnalyticsCommand { get; }
    public ICommand NavigateToMailCommand { get; }
    public ICommand NavigateToSettingsCommand { get; }
    public ICommand NavigateToHelpCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand ReportBugCommand { get; }

    /// <summary>
    /// Called after every sign-in: the menu, the user's name and the role-gated items follow the
    /// token's claims (analytics for the roles AnalyticsViewModel admits).
    /// </summary>
    public void RefreshRoleBasedUi()
    {
        var roles = _currentUserService.UserRoles ?? Array.Empty<string>();
        IsAnalyticsVisible = roles.Any(r => r is "Админ" or "Admin" or "Директор" or "Director" or "Manager" or "Менеджер");
        UserDisplayName = _currentUserService.FullName ?? _currentUserService.UserEmail ?? string.Empty;
        IsSignedIn = true;
    }

    public async Task ShowTaskDetailAsync(Guid taskId, TaskDetailOpenSection section = TaskDetailOpenSection.Default)
    {
        HideTaskDetail();
        var taskDetail = _taskDetailViewModelFactory();
        TaskDetailViewModel = taskDetail;
        await taskDetail.InitializeAsync(taskId, section);
    }

    public void HideTaskDetail()
    {
        TaskDetailViewModel?.DetachFromTaskUpdateNotifier();
        TaskDetailViewModel = null;
    }

    public async Task NavigateToTasksAndShowTaskAsync(Guid taskId)
    {
        _navigationService.NavigateTo<TasksViewModel>();
        await ShowTaskDetailAsync(taskId);
    }

    public async Task NavigateToProjectTasksAndShowTaskAsync(Guid projectId, Guid taskId, string? projectName, string projectDescription)
    {
        NavigateToProjectTab(projectId, ProjectDetailTabIndex.Tasks, projectName, projectDescription);
        await ShowTaskDetailAsync(taskId);
    }

    public void NavigateToProjectTasksTab(Guid projectId, string? projectName = null) =>
        NavigateToProjectTab(projectId, ProjectDetailTabIndex.Tasks, projectName, null);

    /// <summary>Opens the project's files tab on a folder, optionally with a file selected.</summary>
    public void NavigateToProjectFilesFolder(Guid projectId, string folderPath, string? projectName = null, Guid? selectFileId = null)
    {
        var (name, description) = DescribeProject(projectId, projectName, null);
        _navigationService.NavigateToProjectFilesFolder(projectId, name, description, folderPath, selectFileId);
    }

    /// <summary>A task link (chat mention, deep link): the tasks page with the task open.</summary>
    public void StartOpenTaskFromDeepLink(Guid taskId) => _ = NavigateToTasksAndShowTaskAsync(taskId);

    /// <summary>A file link: the server names the file's project and path, then its folder opens with the file selected.</summary>
    public void StartOpenFileInExplorerFromDeepLink(Guid fileId) => _ = OpenFileFromDeepLinkAsync(fileId);

    public void ShowErrorMessage(string message) => SnackbarMessageQueue.Enqueue(message);

    /// <summary>
    /// After the drive's start at sign-in: a WinFsp prompt the bootstrap could not show (window
    /// hidden or minimized) stays pending for the window to show on restore, or as a tray balloon.
    /// </summary>
    internal void HandleVfsBootstrapResult(VfsBootstrapResult result)
    {
        if (result.Status != VfsBootstrapStatus.MissingWinFsp || !result.DialogDeferred)
            return;

        IsWinFspDialogPending = true;
        IsWinFspTrayBalloonPending = true;
        (System.Windows.Application.Current?.MainWindow as MainWindow)?.NotifyWinFspPromptPending();
    }

    public void MarkWinFspDialogShown()
    {
        IsWinFspDialogPending = false;
        IsWinFspTrayBalloonPending = false;
    }

    public void MarkWinFspTrayBalloonShown() => IsWinFspTrayBalloonPending = false;

    /// <summary>The header's bug icon: the bug report in the root dialog, unless a dialog is open there.</summary>
    private async Task ShowBugReportDialogAsync()
    {
        if (DialogHost.GetDialogSession("RootDialog") is not null)
            return;

        await DialogHost.Show(_bugReportDialogFactory(), "RootDialog");
    }

    private void NavigateToProjectTab(Guid projectId, int tabIndex, string? projectName, string? projectDescription)
    {
        var (name, description) = DescribeProject(projectId, projectName, projectDescription);
        _navigationService.NavigateToProjectDetail(projectId, name, description);
        if (_navigationService.CurrentViewModel is ProjectDetailViewModel projectDetail)
            projectDetail.SelectedTabIndex = tabIndex;
    }

    private (string Name, string Description) DescribeProject(Guid projectId, string? projectName, string? projectDescription)
    {
        _projectSnapshotCache.TryGetProject(projectId, out var snapshot);
        return (string.IsNullOrWhiteSpace(projectName) ? snapshot?.Name ?? string.Empty : projectName,
            string.IsNullOrEmpty(projectDescription) ? snapshot?.Description ?? string.Empty : projectDescription);
    }

    private async Task OpenFileFromDeepLinkAsync(Guid fileId)
    {
        var location = await _fileService.GetFileLocationAsync(fileId);
        if (location?.ProjectId is not { } projectId)
        {
            ShowErrorMessage("Файл из ссылки не найден.");
            return;
        }

        var path = location.Path.Replace('\\', '/').TrimEnd('/');
        var slash = path.LastIndexOf('/');
        NavigateToProjectFilesFolder(projectId, slash > 0 ? path[..slash] : "/", selectFileId: location.FileId);
    }

    private void OnCurrentViewModelChanged()
    {
        HideTaskDetail();
        OnPropertyChanged(nameof(CurrentViewModel));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Sign-out or a rejected token: the real-time link and the panels are reset and the login
    /// page is shown.
    /// </summary>
    private void EndSession()
    {
        if (!IsSignedIn)
            return;

        IsSignedIn = false;
        _authService.Logout();
        _ = _signalRService.StopAsync();
        NotificationsViewModel.ResetSessionOnLogout();
        _navigationService.NavigateTo<LoginViewModel>();
    }
}
