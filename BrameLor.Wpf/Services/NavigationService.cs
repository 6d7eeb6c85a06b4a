/*
 * Keeps a back/forward page history for the WPF shell. Each page is stored as a small
 * NavigationEntry record built from the live view model, not as the view model itself. Public
 * navigation calls turn their arguments into an entry and pass it to NavigateInternal, which
 * snapshots the current page onto the back stack, clears the forward stack and activates the
 * target. GoBack and GoForward move snapshots between the two stacks and reactivate the popped
 * entry while _isNavigatingHistory suppresses history changes. Activation disposes the previous
 * view model, gets a fresh one from the injected factory, restores saved state and raises
 * CurrentViewModelChanged.
 */
using BrameLor.Wpf.ViewModels;
using BrameLor.Wpf.ViewModels.Projects;
using BrameLor.Wpf.ViewModels.Tasks;
using BrameLor.Wpf.ViewModels.Reports;

namespace BrameLor.Wpf.Services;

public class NavigationService : INavigationService
{
    /// <summary>
    /// Called with the concrete view model type on every activation, so a history step always
    /// rebuilds its page from a new factory result rather than reusing an old instance.
    /// </summary>
    private readonly Func<Type, ViewModelBase> _viewModelFactory;
    private readonly Stack<NavigationEntry> _backStack = new();
    private readonly Stack<NavigationEntry> _forwardStack = new();
    private ViewModelBase _currentViewModel;
    /// <summary>
    /// True only while GoBack or GoForward is activating an entry. Any NavigateInternal or
    /// PushCurrentState call made during that time leaves both stacks untouched.
    /// </summary>
    private bool _isNavigatingHistory;


    public bool CanGoBack => _backStack.Count > 0;

    public bool CanGoForward => _forwardStack.Count > 0;

    public ViewModelBase CurrentViewModel
    {
        get => _currentViewModel;
        // Raises the event on every assignment, even when the same instance is assigned again.
        private set
        {
            _currentViewModel = value;
            CurrentViewModelChanged?.Invoke();
        }
    }

    public event Action CurrentViewModelChanged;

    public NavigationService(Func<Type, ViewModelBase> viewModelFactory)
    {
        _viewModelFactory = viewModelFactory;
    }

    public void NavigateTo<TViewModel>() where TViewModel : ViewModelBase
    {
        NavigateInternal(NavigationEntry.ForType(typeof(TViewModel)));
    }

    public void NavigateToTaskDetail(Guid taskId)
    {
        NavigateInternal(NavigationEntry.ForTaskDetail(taskId));
    }

    public void NavigateToProjectDetail(Guid projectId)
    {
        NavigateInternal(NavigationEntry.ForProjectDetail(projectId));
    }

    public void NavigateToProjectDetail(Guid projectId, string projectName, string projectDescription)
    {
        NavigateInternal(NavigationEntry.ForProjectDetail(projectId, projectName, projectDescription));
    }

    public void NavigateToProjectFilesFolder(Guid projectId, string projectName, string projectDescription,
        string filesFolderPath, Guid? selectFileId = null)
    {
        NavigateInternal(NavigationEntry.ForProjectFilesFolder(projectId, projectName, projectDescription,
            filesFolderPath, selectFileId));
    }

    /// <summary>
    /// Example: from a projects list you open a project and then call GoBack. The project page,
    /// with its selected tab, is pushed onto the forward stack, the list entry is popped, and a new
    /// ProjectsViewModel is built with its saved tab and timeline offsets.
    /// </summary>
    public void GoBack()
    {
        if (!CanGoBack)
            return;

        // The snapshot is taken before the pop. If the current page cannot be recorded (null or
        // the login page), it is simply lost from history.
        var current = NavigationEntry.FromCurrentViewModel(CurrentViewModel);
        if (current != null)
            _forwardStack.Push(current);

        var target = _backStack.Pop();
        // The finally block clears the flag even if activation throws, so later navigation records
        // history again.
        _isNavigatingHistory = true;
        try
        {
            ActivateEntry(target);
        }
        finally
        {
            _isNavigatingHistory = false;
        }
    }

    public void GoForward()
    {
        if (!CanGoForward)
            return;

        var current = NavigationEntry.FromCurrentViewModel(CurrentViewModel);
        if (current != null)
            _backStack.Push(current);

        var target = _forwardStack.Pop();
        _isNavigatingHistory = true;
        try
        {
            ActivateEntry(target);
        }
        finally
        {
            _isNavigatingHistory = false;
        }
    }

    /// <summary>
    /// A normal navigation starts a new branch: the current page goes onto the back stack and any
    /// forward history is discarded. During history moves only the activation runs.
    /// </summary>
    private void NavigateInternal(NavigationEntry target)
    {
        if (!_isNavigatingHistory)
        {
            var current = NavigationEntry.FromCurrentViewModel(CurrentViewModel);
            if (current != null)
                _backStack.Push(current);

            _forwardStack.Clear();
        }

        ActivateEntry(target);
    }

    /// <summary>
    /// Синхронизирует историю после клиентского (внутри страницы) изменения состояния, не выходящего за пределы ViewModel.
    /// Текущее состояние помещается в историю «назад», история «вперёд» очищается.
    /// </summary>
    public void PushCurrentState()
    {
        if (_isNavigatingHistory)
            return;

        // Example: a page switches its tab internally and then calls this method. The entry
        // records the page as it is now, so GoBack later restores it with that tab.
        var entry = NavigationEntry.FromCurrentViewModel(CurrentViewModel);
        if (entry == null)
            return;

        _backStack.Push(entry);
        _forwardStack.Clear();
    }

    /// <summary>
    /// Disposal comes first, so the old view model is already disposed when the factory creates the
    /// new one. If the factory returns the wrong type, the method returns without changing
    /// CurrentViewModel.
    /// </summary>
    private void ActivateEntry(NavigationEntry entry)
    {
        // Disposal предыдущего ViewModel
        var previousViewModel = _currentViewModel;
        if (previousViewModel is IDisposable disposableVm)
        {
            try
            {
                disposableVm.Dispose();
            }
            catch
            {
                /* ignore */
            }
        }

        switch (entry.Kind)
        {
            case NavigationEntryKind.ViewModelType:
                if (entry.ViewModelType == null)
                    return;
                // A null type returns before any assignment, so CurrentViewModel keeps the already
                // disposed instance.
                CurrentViewModel = _viewModelFactory(entry.ViewModelType);
                break;

            case NavigationEntryKind.TaskDetail:
                if (_viewModelFactory(typeof(TaskDetailViewModel)) is not TaskDetailViewModel taskVm)
                    return;
                // The load is not awaited. The page becomes current at once and fills in when the
                // task has loaded.
                _ = taskVm.LoadTaskAsync(entry.EntityId);
                CurrentViewModel = taskVm;
                break;

            case NavigationEntryKind.ProjectDetail:
                if (_viewModelFactory(typeof(ProjectDetailViewModel)) is not ProjectDetailViewModel projectVm)
                    return;
                // Передаём путь к папке файлов — применится внутри метода LoadProjectAsync
                if (!string.IsNullOrWhiteSpace(entry.FilesFolderPath))
                    projectVm.PendingFilesFolderPath = entry.FilesFolderPath;
                // The pending values are set before LoadProjectAsync starts, so the load can find
                // them.
                if (entry.SelectFileId.HasValue)
                    projectVm.PendingSelectFileId = entry.SelectFileId;
                // Null names from the id-only entry become empty strings before they are passed
                // on.
                _ = projectVm.LoadProjectAsync(entry.EntityId, entry.ProjectName ?? string.Empty,
                    entry.ProjectDescription ?? string.Empty);

                CurrentViewModel = projectVm;

                // Синхронно устанавливаем SelectedTabIndex после создания CurrentViewModel
                if (entry.ProjectTabIndex >= 0)
                    projectVm.SelectedTabIndex = entry.ProjectTabIndex;
                break;

            case NavigationEntryKind.ProjectsList:
                if (_viewModelFactory(typeof(ProjectsViewModel)) is not ProjectsViewModel projectsVm)
                    return;
                // Tab and scroll offsets are set before CurrentViewModel is assigned, so the page
                // is already restored when listeners see it. A -1 tab keeps the view model's own
                // default.
                if (entry.ProjectTabIndex >= 0)
                    projectsVm.SelectedTabIndex = entry.ProjectTabIndex;
                if (projectsVm.TimelineViewModel != null)
                {
                    projectsVm.TimelineViewModel.InitialHorizontalScrollOffset = entry.TimelineHorizontalOffset;
                    projectsVm.TimelineViewModel.InitialVerticalScrollOffset = entry.TimelineVerticalOffset;
                }

                CurrentViewModel = projectsVm;
                break;

            case NavigationEntryKind.AnalyticsList:
                if (_viewModelFactory(typeof(AnalyticsViewModel)) is not AnalyticsViewModel analyticsVm)
                    return;
                // Unlike the projects list, the page is published first and the tab is restored
                // afterwards through RestoreTabIndex.
                CurrentViewModel = analyticsVm;
                if (entry.ProjectTabIndex >= 0)
                    analyticsVm.RestoreTabIndex(entry.ProjectTabIndex);
                break;
        }
    }

    /// <summary>
    /// Picks the branch in ActivateEntry. ViewModelType covers every page that has no restorable
    /// state.
    /// </summary>
    private enum NavigationEntryKind
    {
        ViewModelType,
        TaskDetail,
        ProjectDetail,
        ProjectsList,
        AnalyticsList
    }

    /// <summary>
    /// A value snapshot of one page. It holds only ids, names, indexes and offsets, so entries in
    /// the stacks do not keep disposed view models alive.
    /// </summary>
    private sealed record NavigationEntry(
        NavigationEntryKind Kind,
        Type ViewModelType,
        Guid EntityId,
        string ProjectName,
        string ProjectDescription,
        int ProjectTabIndex,  // -1 = вкладка не задана
        double TimelineHorizontalOffset = 0,
        double TimelineVerticalOffset = 0,
        string FilesFolderPath = null,      // путь к папке файлов для раскрытия
        Guid? SelectFileId = null)          // FileVersion.Id для подсветки
    {
        public static NavigationEntry ForType(Type viewModelType)
        {
            return new NavigationEntry(NavigationEntryKind.ViewModelType, viewModelType, Guid.Empty, null, null, -1);
        }

        public static NavigationEntry ForTaskDetail(Guid taskId)
        {
            return new NavigationEntry(NavigationEntryKind.TaskDetail, null, taskId, null, null, -1);
        }

        public static NavigationEntry ForProjectDetail(Guid projectId)
        {
            return new NavigationEntry(NavigationEntryKind.ProjectDetail, null, projectId, null, null, -1);
        }

        public static NavigationEntry ForProjectDetail(Guid projectId, string projectName, string projectDescription)
        {
            return new NavigationEntry(NavigationEntryKind.ProjectDetail, null, projectId, projectName,
                projectDescription, -1);
        }

        public static NavigationEntry ForProjectDetail(Guid projectId, string projectName, string projectDescription,
            int projectTabIndex)
        {
            return new NavigationEntry(NavigationEntryKind.ProjectDetail, null, projectId, projectName,
                projectDescription, projectTabIndex);
        }

        public static NavigationEntry ForProjectFilesFolder(Guid projectId, string projectName,
            string projectDescription, string filesFolderPath, Guid? selectFileId = null)
        {
            // Scroll offsets stay zero. The folder path and file id travel through the pending
            // properties on ProjectDetailViewModel.
            return new NavigationEntry(NavigationEntryKind.ProjectDetail, null, projectId, projectName,
                projectDescription,
                0, // Вкладка Files
                0, 0, filesFolderPath, selectFileId);
        }

        public static NavigationEntry ForProjectsList(int tabIndex, double timelineHOffset, double timelineVOffset)
        {
            return new NavigationEntry(NavigationEntryKind.ProjectsList, typeof(ProjectsViewModel), Guid.Empty,
                null, null, tabIndex, timelineHOffset, timelineVOffset);
        }

        public static NavigationEntry ForAnalyticsList(int tabIndex)
        {
            return new NavigationEntry(NavigationEntryKind.AnalyticsList, typeof(AnalyticsViewModel), Guid.Empty,
                null, null, tabIndex);
        }

        /// <summary>
        /// The order of checks matters: the specific view models are matched before the generic
        /// ForType fallback.
        /// </summary>
        public static NavigationEntry FromCurrentViewModel(ViewModelBase current)
        {
            // The login page is never a history step: back from the first page after sign-in
            // must not show the login form to a signed-in user.
            if (current == null || current is LoginViewModel)
                return null;

            // A task or project page without a usable id falls through to ForType. Returning to it
            // builds a blank instance of that type with nothing loaded.
            if (current is TaskDetailViewModel taskVm && taskVm.Task?.Id is { } taskId && taskId != Guid.Empty)
                return ForTaskDetail(taskId);

            if (current is ProjectDetailViewModel projectVm && projectVm.ProjectId != Guid.Empty)
                return ForProjectDetail(projectVm.ProjectId, projectVm.ProjectName, projectVm.ProjectDescription,
                    projectVm.SelectedTabIndex);

            if (current is ProjectsViewModel projectsVm)
            {
                // With no timeline view model, both offsets are recorded as 0.
                var hOffset = projectsVm.TimelineViewModel?.CurrentHorizontalScrollOffset ?? 0;
                var vOffset = projectsVm.TimelineViewModel?.CurrentVerticalScrollOffset ?? 0;
                return ForProjectsList(projectsVm.SelectedTabIndex, hOffset, vOffset);
            }

            if (current is AnalyticsViewModel analyticsVm)
                return ForAnalyticsList(analyticsVm.SelectedTabIndex);

            // Any other page is recorded by type only. Going back to it calls the factory with
            // that type and restores no state.
            return ForType(current.GetType());
        }
    }
}
