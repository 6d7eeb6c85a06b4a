/*
 * Backs the task detail panel. It loads one task together with lookups, users, project, files,
 * comments and checklists, exposes them as bindable properties and chip collections, and writes
 * edits back through the task service. Loading goes through LoadTaskDetailsAsync. Status,
 * priority, title, description, deadline, assignee, auditor and completion edits each send an
 * update and then refresh the shown state, mostly through ApplyUpdatedTaskAsync. Remote
 * TaskUpdated and TaskFileChanged events are posted to the UI dispatcher, and local changes are
 * published through the same notifier. Several boolean fields serve as re-entry and echo guards
 * across these paths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows.Input;
using BrameLor.Application.Tasks.Commands;
using BrameLor.Application.Tasks.Common;
using BrameLor.Application.Users.Common;
using BrameLor.Wpf.Configuration;
using BrameLor.Wpf.Helpers;
using BrameLor.Wpf.Models;
using BrameLor.Wpf.Services;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Wpf.Services.TimeTracking;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;

namespace BrameLor.Wpf.ViewModels.Tasks;

/// <summary>
/// One instance shows one task at a time. The Task property is the current snapshot that every
/// command reads its id, project and field values from, and it stays null until a load succeeds.
/// </summary>
public class TaskDetailViewModel : ViewModelBase
{
    private readonly ITaskService _taskService;
    private readonly ILookupService _lookupService;
    private readonly IProjectService _projectService;
    private readonly ITaskUpdateNotifier _taskUpdateNotifier;
    /// <summary>
    /// Receives the same instance as _taskService in the constructor and is used only to mark the
    /// comment and file sections viewed.
    /// </summary>
    private readonly ITaskService _taskServiceForUnread;
    private readonly System.Func<AttachFileToTaskViewModel> _attachFileViewModelFactory;
    private readonly TaskCommentsViewModel _commentsViewModelInternal;
    private readonly TaskChecklistsViewModel _checklistsViewModelInternal;
    private readonly IFileService _fileService;
    private readonly IUserTaskActivityTracker _userTaskTracker;
    private readonly IFileNameTaskLookupCache _lookupCache;
    private readonly ITaskFileChangeNotifier _fileChangeNotifier;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// Holds the trimmed mobile app base URL, or null when the setting is missing or blank;
    /// CanCopyDeepLinks depends on it.
    /// </summary>
    private readonly string? _mobileAppUrl;
    private TaskDto? _task;
    private string? _statusName;
    private string? _priorityName;
    private string? _assigneeName;
    private string? _projectName;
    private string? _createdByDisplay;
    private bool _canRemoveAssignees;
    private bool _canChangeTaskStatus;
    private bool _canDelete;
    private bool _isLoading;
    private string? _errorMessage;
    private bool _isLoadingFiles;
    private ObservableCollection<TaskFileItem> _attachedFiles = new();
    private int _selectedTabIndex;
    /// <summary>
    /// The section to select after a load. LoadTaskDetailsAsync reapplies it at its end, so it must
    /// be set before the load starts.
    /// </summary>
    private TaskDetailOpenSection _pendingOpenSection = TaskDetailOpenSection.Default;
    /// <summary>
    /// Limits marking files viewed to once per InitializeAsync call, while comments are marked each
    /// time their tab is entered.
    /// </summary>
    private bool _hasMarkedFilesViewedInThisOpen;
    private ObservableCollection<SelectableLookupItem> _statuses = new();
    private ObservableCollection<SelectableLookupItem> _priorities = new();
    /// <summary>
    /// Id-to-name maps used by GetStatusName, GetPriorityName and the terminal-status check in
    /// PopulateAssigneesAndAuditors; they are replaced as a whole, never merged.
    /// </summary>
    private Dictionary<long, string> _statusLookup = new();
    private Dictionary<long, string> _priorityLookup = new();
    private bool _isChangingStatus;
    private bool _isChangingPriority;
    private bool _isStatusExpanded;
    private bool _isPriorityExpanded;
    /// <summary>
    /// Prevents attaching OnChildCollectionsChanged twice to the comment and checklist collections.
    /// </summary>
    private bool _childCollectionsSubscribed;
    /// <summary>
    /// Set while checklists are reloaded, so the CollectionChanged events from that reload do not
    /// raise unread-counter notifications.
    /// </summary>
    private bool _suppressChildCollectionUnreadNotifications;
    private bool _notifierDetached;
    /// <summary>
    /// True while ApplyUpdatedTaskAsync runs; OnRemoteTaskUpdated ignores TaskUpdated events that
    /// arrive in that window.
    /// </summary>
    private bool _isApplyingLocalUpdate;
    private string _editableTitle = string.Empty;
    private UserChipItem? _assigneePick;
    private UserChipItem? _auditorPick;
    private bool _isEditingTitle;
    private bool _isEditingDescription;
    private string? _editableDescription;
    private DateTime? _selectedDeadline;
    /// <summary>
    /// Guard shared by ExecuteSaveAsync and SaveDeadlineAsync: while one save runs, any other save
    /// request returns without doing anything.
    /// </summary>
    private bool _isSavingField;

    public ICommand CloseCommand { get; }
    public ICommand DeleteTaskCommand { get; }
    public ObservableCollection<AssigneeChipItem> SelectedAssignees { get; } = new();
    public ObservableCollection<UserChipItem> AvailableAssignees { get; } = new();
    public ObservableCollection<UserChipItem> SelectedAuditors { get; } = new();
    public ObservableCollection<UserChipItem> AvailableAuditors { get; } = new();
    public TaskCommentsViewModel CommentsViewModel => _commentsViewModelInternal;
    public TaskChecklistsViewModel ChecklistsViewModel => _checklistsViewModelInternal;
    public ICommand AttachFileCommand { get; }
    public ICommand DetachFileCommand { get; }
    public ICommand OpenFileCommand { get; }
    public ICommand ShowInBrameLorExplorerCommand { get; }
    public ICommand CopyTaskLinkCommand { get; }
    public ICommand CopyFileLinkCommand { get; }
    public ICommand ChangeStatusCommand { get; }
    public ICommand ChangePriorityCommand { get; }
    public ICommand ToggleStatusExpandedCommand { get; }
    public ICommand TogglePriorityExpandedCommand { get; }
    public ICommand ToggleAssigneeCompletionCommand { get; }

    /// <summary>
    /// Subscribes to the notifier here, so from construction on the notifier holds a reference to
    /// this instance and calls its handlers until DetachFromTaskUpdateNotifier runs.
    /// InitializeInlineEditingCommands must run in this constructor because those command
    /// properties start as null!.
    /// </summary>
    public TaskDetailViewModel(
        ITaskService taskService,
        ILookupService lookupService,
        IProjectService projectService,
        ITaskUpdateNotifier taskUpdateNotifier,
        System.Func<AttachFileToTaskViewModel> attachFileViewModelFactory,
        TaskCommentsViewModel commentsViewModel,
        TaskChecklistsViewModel checklistsViewModel,
        IFileService fileService,
        IUserTaskActivityTracker userTaskTracker,
        IFileNameTaskLookupCache lookupCache,
        ITaskFileChangeNotifier fileChangeNotifier,
        ICurrentUserService currentUserService,
        IOptions<MobileAppSettings> mobileAppOptions)
    {
        _taskService = taskService;
        _taskServiceForUnread = taskService;
        _lookupService = lookupService;
        _projectService = projectService;
        _taskUpdateNotifier = taskUpdateNotifier;
        _attachFileViewModelFactory = attachFileViewModelFactory;
        _fileService = fileService;
        _userTaskTracker = userTaskTracker;
        _lookupCache = lookupCache;
        _fileChangeNotifier = fileChangeNotifier;
        _currentUserService = currentUserService;
        // A value of only spaces trims to an empty string and is stored as null, the same as a
        // missing value.
        var mobileAppUrlTrim = mobileAppOptions.Value.Url?.Trim();
        _mobileAppUrl = string.IsNullOrEmpty(mobileAppUrlTrim) ? null : mobileAppUrlTrim;
        _taskUpdateNotifier.TaskFileChanged += OnTaskFileChanged;
        _taskUpdateNotifier.TaskUpdated += OnRemoteTaskUpdated;
        _commentsViewModelInternal = commentsViewModel;
        _checklistsViewModelInternal = checklistsViewModel;

        CloseCommand = new RelayCommand(_ => Close());
        DeleteTaskCommand = new RelayCommand(_ => DeleteTask());

        InitializeInlineEditingCommands();

        // Инициализация команд для файлов
        AttachFileCommand = new AsyncRelayCommand(AttachFileAsync, CanAttachFile);
        // These commands receive the bound item. A parameter of another type arrives as null
        // through the as-cast, and each handler returns early on null.
        DetachFileCommand = new RelayCommand(file => DetachFile(file as TaskFileItem));
        OpenFileCommand = new RelayCommand(file => OpenFile(file as TaskFileItem));
        ShowInBrameLorExplorerCommand = new RelayCommand(file => ShowInBrameLorExplorer(file as TaskFileItem));
        // Both link commands share CanCopyDeepLinks, which needs a configured mobile URL and a
        // loaded task with a non-empty id.
        CopyTaskLinkCommand = new RelayCommand(_ => CopyTaskLink(), _ => CanCopyDeepLinks());
        CopyFileLinkCommand = new RelayCommand(file => CopyFileLink(file as TaskFileItem), _ => CanCopyDeepLinks());

        ChangeStatusCommand = new AsyncRelayCommand<object?>(ChangeStatusAsync);
        ChangePriorityCommand = new AsyncRelayCommand<object?>(ChangePriorityAsync);
        ToggleStatusExpandedCommand = new RelayCommand(_ => IsStatusExpanded = !IsStatusExpanded);
        TogglePriorityExpandedCommand = new RelayCommand(_ => IsPriorityExpanded = !IsPriorityExpanded);
        ToggleAssigneeCompletionCommand = new AsyncRelayCommand<AssigneeChipItem>(ToggleAssigneeCompletionAsync);

        Title = "Детализация задачи";
    }

    /// <summary>
    /// Resets the per-open state, loads the task, then selects the details tab (index 0).
    /// </summary>
    public async Task InitializeAsync(Guid taskId)
    {
        _pendingOpenSection = TaskDetailOpenSection.Default;
        _hasMarkedFilesViewedInThisOpen = false;
        await LoadTaskDetailsAsync(taskId);
        ApplyOpenSection(_pendingOpenSection);
    }

    /// <summary>
    /// Same as the overload above, but the requested section is remembered first, so the load's
    /// final ApplyOpenSection also selects it.
    /// </summary>
    public async Task InitializeAsync(Guid taskId, TaskDetailOpenSection openSection)
    {
        _pendingOpenSection = openSection;
        _hasMarkedFilesViewedInThisOpen = false;
        await LoadTaskDetailsAsync(taskId);
        ApplyOpenSection(openSection);
    }

    /// <summary>Индекс вкладки: детали, комментарии, файлы, чек-листы.</summary>
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            // SetProperty returns false when the value is unchanged, so reapplying the same
            // section after a load marks nothing twice. Entering tab 1 marks comments viewed every
            // time, and entering tab 2 marks files viewed once per open. Neither call is awaited,
            // and both swallow their own errors.
            if (SetProperty(ref _selectedTabIndex, value))
            {
                if (_selectedTabIndex == 1 && Task != null)
                    _ = MarkCommentsViewedAsync(Task.Id);

                if (_selectedTabIndex == 2 && Task != null)
                    _ = MarkFilesViewedOnceAsync(Task.Id);
            }
        }
    }

    /// <summary>
    /// Switches tabs only and does not reset the files-viewed flag, so files are still marked at
    /// most once for the current open.
    /// </summary>
    public void NavigateToSection(TaskDetailOpenSection section)
    {
        ApplyOpenSection(section);
    }

    // Публичный метод для загрузки данных из вне
    public async Task LoadTaskAsync(Guid taskId)
    {
        // Reloads without touching _pendingOpenSection or the files-viewed flag, so the end of the
        // load reselects whatever section the last InitializeAsync asked for.
        await LoadTaskDetailsAsync(taskId);
    }

    /// <summary>
    /// Maps sections to tab indices: Comments to 1, Files to 2, Checklists to 3, and anything else
    /// to 0.
    /// </summary>
    private void ApplyOpenSection(TaskDetailOpenSection section)
    {
        SelectedTabIndex = section switch
        {
            TaskDetailOpenSection.Comments => 1,
            TaskDetailOpenSection.Files => 2,
            TaskDetailOpenSection.Checklists => 3,
            _ => 0,
        };
    }

    /// <summary>
    /// The flag is set before the await, so a second call made while the first is still running
    /// also returns early. A failed mark is not retried within the same open.
    /// </summary>
    private async Task MarkFilesViewedOnceAsync(Guid taskId)
    {
        if (_hasMarkedFilesViewedInThisOpen)
            return;

        _hasMarkedFilesViewedInThisOpen = true;
        await MarkFilesViewedAsync(taskId);
    }

    /// <summary>
    /// Errors are swallowed because callers do not await this. On success, notifier listeners are
    /// told that this task's unread counters changed.
    /// </summary>
    private async Task MarkCommentsViewedAsync(Guid taskId)
    {
        try
        {
            await _taskServiceForUnread.MarkTaskSectionViewedAsync(
                taskId,
                TaskViewedSectionModel.Comments);
            _taskUpdateNotifier.NotifyTaskUnreadCountersChanged(taskId);
        }
        catch
        {
        }
    }

    private async Task MarkFilesViewedAsync(Guid taskId)
    {
        try
        {
            await _taskServiceForUnread.MarkTaskSectionViewedAsync(
                taskId,
                TaskViewedSectionModel.Files);
            _taskUpdateNotifier.NotifyTaskUnreadCountersChanged(taskId);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fetches statuses and then priorities one after the other and rebuilds both maps; a null
    /// result keeps the previous map. ToDictionary throws on a duplicate Id, and that, like any
    /// fetch error, ends up in ErrorMessage rather than as an exception.
    /// </summary>
    private async Task LoadLookupsAsync()
    {
        try
        {
            // Загружаем справочники
            var statuses = await _lookupService.GetTaskStatusesAsync();
            var priorities = await _lookupService.GetPrioritiesAsync();

            // Создаем словари для быстрого поиска (id -> name)
            if (statuses != null)
            {
                var statusList = statuses;
                _statusLookup = statusList.ToDictionary(s => s.Id, s => s.Name);
            }
            
            if (priorities != null)
            {
                var priorityList = priorities;
                _priorityLookup = priorityList.ToDictionary(p => p.Id, p => p.Name);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Ошибка загрузки справочников: {ex.Message}";
        }
    }

    /// <summary>
    /// Falls back to the number itself. For example, an id 7 missing from the map shows as "7".
    /// </summary>
    private string GetStatusName(long statusId)
    {
        return _statusLookup.TryGetValue(statusId, out var name) ? name : statusId.ToString();
    }

    private string GetPriorityName(long priorityId)
    {
        return _priorityLookup.TryGetValue(priorityId, out var name) ? name : priorityId.ToString();
    }

    /// <summary>
    /// Order matters. The task is fetched first because its ProjectId and field ids feed the later
    /// lookups and chips. The open section is applied last, after every child view model has
    /// loaded. When the task is not found, the method returns before lookups, files or children are
    /// touched. On any failure ErrorMessage is set, and IsLoading is cleared in finally.
    /// </summary>
    private async Task LoadTaskDetailsAsync(Guid taskId)
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;

            TaskDto? taskToLoad = await _taskService.GetTaskByIdAsync(taskId);
            if (taskToLoad == null)
            {
                ErrorMessage = "Задача не найдена.";
                return;
            }

            Task = taskToLoad;

            // An assignee opening the task for the first time (no progress entry, or one without
            // StartedAt) is reported to the server. If the server returns an updated task, it
            // replaces the loaded one so the shown progress includes the start. A failure here
            // only shows a message, and the load continues with the original task.
            if (IsCurrentUserAssignee(taskToLoad))
            {
                var userId = _currentUserService.UserId;
                var myProgress = taskToLoad.AssigneeProgress?.FirstOrDefault(p => p.UserId == userId);
                if (myProgress is null || myProgress.StartedAt is null)
                {
                    try
                    {
                        var opened = await _taskService.RecordAssigneeTaskOpenedAsync(taskId);
                        if (opened is not null)
                        {
                            taskToLoad = opened;
                            Task = opened;
                        }
                    }
                    catch (Exception)
                    {
                        ShowErrorMessage("Не удалось зафиксировать открытие задачи. Повторите позже.");
                    }
                }
            }

            _userTaskTracker.RecordTaskOpened(taskToLoad.Id, taskToLoad.ProjectId);

            // Загружаем справочники
            var statusesTask = _lookupService.GetTaskStatusesAsync();
            var prioritiesTask = _lookupService.GetPrioritiesAsync();
            var usersTask = _lookupService.GetUsersAsync(activeOnly: true);
            var projectTask = _projectService.GetProjectByIdAsync(taskToLoad.ProjectId);

            // The four requests were started together, and WhenAll waits for all of them; the
            // awaits below only read results that are already complete. If any request fails,
            // WhenAll throws and the catch blocks handle it.
            await System.Threading.Tasks.Task.WhenAll(statusesTask, prioritiesTask, usersTask, projectTask);

            var statuses = await statusesTask;
            var priorities = await prioritiesTask;
            var users = await usersTask;
            var project = await projectTask;

            // Обновляем словари для отображения
            if (statuses != null)
            {
                _statusLookup = statuses.ToDictionary(s => s.Id, s => s.Name);
            }
            
            if (priorities != null)
            {
                _priorityLookup = priorities.ToDictionary(p => p.Id, p => p.Name);
            }

            // Заполняем чипы статусов и приоритетов с отметкой текущего значения.
            PopulateStatusChips(statuses, taskToLoad.StatusId);
            PopulatePriorityChips(priorities, taskToLoad.PriorityId);

            // Обновляем отображаемые поля
            StatusName = GetStatusName(taskToLoad.StatusId);
            PriorityName = GetPriorityName(taskToLoad.PriorityId);
            PopulateAssigneesAndAuditors(taskToLoad, users);

            // Обновляем отображение проекта
            if (taskToLoad.ProjectId != Guid.Empty && project != null)
            {
                // Three cases: a project id with a found project shows its name; a project id
                // whose lookup returned null shows a not-found text; an empty id shows a
                // not-specified text.
                ProjectName = project.Name;
            }
            else if (taskToLoad.ProjectId != Guid.Empty)
            {
                ProjectName = "Проект не найден";
            }
            else
            {
                ProjectName = "Не указан";
            }

            // Обновляем отображение постановщика
            CreatedByDisplay = string.IsNullOrWhiteSpace(taskToLoad.CreatedByName) 
                ? "Неизвестно" 
                : taskToLoad.CreatedByName;
            CanRemoveAssignees = taskToLoad.CanRemoveAssignees;
            CanChangeTaskStatus = taskToLoad.CanChangeTaskStatus;
            CanDelete = taskToLoad.CanDelete;

            await LoadAttachedFilesAsync();
            await CommentsViewModel.InitializeAsync(taskId);
            // Checklist loading can fire CollectionChanged many times. The flag is cleared in
            // finally so a failed load cannot leave notifications switched off.
            _suppressChildCollectionUnreadNotifications = true;
            try
            {
                await ChecklistsViewModel.LoadChecklistsAsync(taskId);
            }
            finally
            {
                _suppressChildCollectionUnreadNotifications = false;
            }

            // On the first load, subscribing only here keeps the initial filling of comments and
            // checklists from raising unread notifications.
            EnsureChildCollectionsSubscriptions();
            ApplyOpenSection(_pendingOpenSection);
        }
        catch (HttpRequestException httpEx)
        {
            // Maps common HTTP status codes to fixed messages. Any other code, or none, shows the
            // exception's own message.
            var errorMessage = httpEx.StatusCode switch
            {
                System.Net.HttpStatusCode.NotFound => "Задача не найдена.",
                System.Net.HttpStatusCode.Unauthorized => "Сессия истекла. Пожалуйста, войдите в систему заново.",
                System.Net.HttpStatusCode.Forbidden => "У вас нет прав для просмотра этой задачи.",
                System.Net.HttpStatusCode.InternalServerError => "Ошибка сервера. Попробуйте позже.",
                _ => $"Ошибка загрузки данных: {httpEx.Message}"
            };
            ErrorMessage = errorMessage;
        }
        catch (TaskCanceledException)
        {
            // A TaskCanceledException is reported as a server timeout.
            ErrorMessage = "Превышено время ожидания ответа от сервера.";
        }
        catch (Exception)
        {
            ErrorMessage = "Произошла непредвиденная ошибка при загрузке данных задачи.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Idempotent: calls after the first return immediately. It also removes the child collection
    /// handlers, so the comment and checklist collections no longer call back into this instance.
    /// </summary>
    public void DetachFromTaskUpdateNotifier()
    {
        if (_notifierDetached)
            return;

        _taskUpdateNotifier.TaskFileChanged -= OnTaskFileChanged;
        _taskUpdateNotifier.TaskUpdated -= OnRemoteTaskUpdated;
        if (_childCollectionsSubscribed)
        {
            CommentsViewModel.Comments.CollectionChanged -= OnChildCollectionsChanged;
            ChecklistsViewModel.Checklists.CollectionChanged -= OnChildCollectionsChanged;
            _childCollectionsSubscribed = false;
        }

        _notifierDetached = true;
    }

    /// <summary>
    /// Detaches first so this instance stops reacting to notifier events once the panel is hidden.
    /// </summary>
    private void Close()
    {
        DetachFromTaskUpdateNotifier();

        var mainWindow = System.Windows.Application.Current.MainWindow;
        if (mainWindow?.DataContext is MainViewModel mainViewModel)
        {
            mainViewModel.HideTaskDetail();
        }
    }

    /// <summary>
    /// async void because a command calls it, so every exception is caught here. Deletion happens
    /// only when the main window's DataContext is the MainViewModel and the user confirms. The task
    /// is then deleted, other views are notified with its id, and the panel closes.
    /// </summary>
    private async void DeleteTask()
    {
        if (Task == null)
        {
            return;
        }

        try
        {
            var mainWindow = System.Windows.Application.Current.MainWindow;
            if (mainWindow?.DataContext is MainViewModel mainViewModel)
            {
                // The dialog service is resolved from the application's service provider at call
                // time. GetRequiredService throws if it is not registered, and that lands in the
                // generic catch.
                var app = (App)System.Windows.Application.Current;
                var dialogService = app.Services.GetRequiredService<BrameLor.Wpf.Services.IDialogService>();
                
                var confirmationMessage = $"Вы уверены, что хотите удалить задачу '{Task.Title}'? Это действие нельзя будет отменить.";
                
                if (await dialogService.ShowConfirmationDialogAsync(confirmationMessage, "Подтверждение удаления"))
                {
                    await _taskService.DeleteTaskAsync(Task.Id);
                    _taskUpdateNotifier.NotifyTaskDeleted(Task.Id);
                    Close();
                }
            }
        }
        catch (HttpRequestException httpEx)
        {
            var errorMessage = httpEx.StatusCode switch
            {
                System.Net.HttpStatusCode.BadRequest => "Неверные данные для удаления задачи.",
                System.Net.HttpStatusCode.NotFound => "Задача не найдена. Возможно, она уже была удалена.",
                System.Net.HttpStatusCode.Unauthorized => "Сессия истекла. Пожалуйста, войдите в систему заново.",
                System.Net.HttpStatusCode.Forbidden => "У вас нет прав для удаления этой задачи.",
                System.Net.HttpStatusCode.InternalServerError => "Ошибка сервера. Попробуйте позже.",
                _ => $"Ошибка сети: {httpEx.Message}"
            };
            ShowErrorMessage(errorMessage);
        }
        catch (TaskCanceledException)
        {
            ShowErrorMessage("Превышено время ожидания ответа от сервера.");
        }
        catch (Exception)
        {
            ShowErrorMessage("Произошла непредвиденная ошибка при удалении задачи.");
        }
    }

    /// <summary>
    /// Routes messages to the main view model. The message is dropped when the main window's
    /// DataContext is not a MainViewModel, and any error while showing it is swallowed.
    /// </summary>
    private void ShowErrorMessage(string message)
    {
        try
        {
            var mainWindow = System.Windows.Application.Current.MainWindow;
            if (mainWindow?.DataContext is MainViewModel mainViewModel)
            {
                mainViewModel.ShowErrorMessage(message);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// AttachFileCommand's CanExecute depends on Task, IsLoading and IsLoadingFiles, so each of
    /// those setters raises CanExecuteChanged when its value actually changes.
    /// </summary>
    public TaskDto? Task
    {
        get => _task;
        set
        {
            if (SetProperty(ref _task, value))
                ((AsyncRelayCommand)AttachFileCommand).RaiseCanExecuteChanged();
        }
    }

    public string? StatusName
    {
        get => _statusName;
        set => SetProperty(ref _statusName, value);
    }

    public string? PriorityName
    {
        get => _priorityName;
        set => SetProperty(ref _priorityName, value);
    }

    public string? AssigneeName
    {
        get => _assigneeName;
        set => SetProperty(ref _assigneeName, value);
    }

    public string? ProjectName
    {
        get => _projectName;
        set => SetProperty(ref _projectName, value);
    }

    public string? CreatedByDisplay
    {
        get => _createdByDisplay;
        set => SetProperty(ref _createdByDisplay, value);
    }

    /// <summary>
    /// Permission flags are copied from the task snapshot on each load or update. Their setters are
    /// private, so only those paths change them.
    /// </summary>
    public bool CanRemoveAssignees
    {
        get => _canRemoveAssignees;
        private set => SetProperty(ref _canRemoveAssignees, value);
    }

    public bool CanChangeTaskStatus
    {
        get => _canChangeTaskStatus;
        private set => SetProperty(ref _canChangeTaskStatus, value);
    }

    public bool CanDelete
    {
        get => _canDelete;
        private set => SetProperty(ref _canDelete, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (SetProperty(ref _isLoading, value))
                ((AsyncRelayCommand)AttachFileCommand).RaiseCanExecuteChanged();
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    #region Статус и приоритет

    /// <summary>
    /// Rebuilds the chips in the order given and marks the one whose Id equals selectedId. A null
    /// list leaves the chips empty, and an unknown selectedId leaves no chip selected.
    /// </summary>
    private void PopulateStatusChips(IEnumerable<TaskStatusDto>? statuses, long selectedId)
    {
        Statuses.Clear();
        if (statuses is null) return;

        foreach (var s in statuses)
        {
            Statuses.Add(new SelectableLookupItem
            {
                Id = s.Id,
                Name = s.Name,
                IsSelected = s.Id == selectedId
            });
        }
    }

    private void PopulatePriorityChips(IEnumerable<PriorityDto>? priorities, long selectedId)
    {
        Priorities.Clear();
        if (priorities is null) return;

        foreach (var p in priorities)
        {
            Priorities.Add(new SelectableLookupItem
            {
                Id = p.Id,
                Name = p.Name,
                IsSelected = p.Id == selectedId
            });
        }
    }

    /// <summary>
    /// Returns early for a non-chip parameter, no loaded task, or a change already in progress.
    /// Picking the already-selected chip only collapses the list. With no chip selected, currentId
    /// is 0, so any chip with a non-zero id counts as a change.
    /// </summary>
    private async Task ChangeStatusAsync(object? parameter)
    {
        if (parameter is not SelectableLookupItem chip || Task is null || IsChangingStatus)
            return;

        var currentId = Statuses.FirstOrDefault(s => s.IsSelected)?.Id ?? 0;
        if (chip.Id == currentId)
        {
            IsStatusExpanded = false;
            return;
        }

        IsChangingStatus = true;
        try
        {
            // The update command carries the current title, description, priority and deadline so
            // that only the status changes. AssigneeId is passed as null.
            var command = new UpdateTaskCommand(
                Id: Task.Id,
                Title: Task.Title,
                Description: Task.Description,
                AssigneeId: null,
                StatusId: chip.Id,
                PriorityId: Task.PriorityId,
                DeadlineAt: Task.DeadlineAt);

            await _taskService.UpdateTaskAsync(command);

            // Local state changes only after the server call succeeds, so a failure leaves chips,
            // name and Task as they were. Task is replaced by a copy with the new StatusId, made
            // with the record with-expression. The task is not fetched again here; the notifier
            // receives this local copy.
            foreach (var s in Statuses)
                s.IsSelected = s.Id == chip.Id;
            StatusName = chip.Name;
            Task = Task with { StatusId = chip.Id };
            IsStatusExpanded = false;

            _taskUpdateNotifier.NotifyTaskUpdated(Task);
        }
        catch (Exception)
        {
            ShowErrorMessage("Не удалось изменить статус задачи.");
        }
        finally
        {
            IsChangingStatus = false;
        }
    }

    /// <summary>
    /// Same flow as ChangeStatusAsync with status and priority swapped; the status is sent
    /// unchanged from Task.
    /// </summary>
    private async Task ChangePriorityAsync(object? parameter)
    {
        if (parameter is not SelectableLookupItem chip || Task is null || IsChangingPriority)
            return;

        var currentId = Priorities.FirstOrDefault(p => p.IsSelected)?.Id ?? 0;
        if (chip.Id == currentId)
        {
            IsPriorityExpanded = false;
            return;
        }

        IsChangingPriority = true;
        try
        {
            var command = new UpdateTaskCommand(
                Id: Task.Id,
                Title: Task.Title,
                Description: Task.Description,
                AssigneeId: null,
                StatusId: Task.StatusId,
                PriorityId: chip.Id,
                DeadlineAt: Task.DeadlineAt);

            await _taskService.UpdateTaskAsync(command);

            foreach (var p in Priorities)
                p.IsSelected = p.Id == chip.Id;
            PriorityName = chip.Name;
            Task = Task with { PriorityId = chip.Id };
            IsPriorityExpanded = false;

            _taskUpdateNotifier.NotifyTaskUpdated(Task);
        }
        catch (Exception)
        {
            ShowErrorMessage("Не удалось изменить приоритет задачи.");
        }
        finally
        {
            IsChangingPriority = false;
        }
    }

    public ObservableCollection<SelectableLookupItem> Statuses
    {
        get => _statuses;
        set => SetProperty(ref _statuses, value);
    }

    public ObservableCollection<SelectableLookupItem> Priorities
    {
        get => _priorities;
        set => SetProperty(ref _priorities, value);
    }

    /// <summary>
    /// Busy flags that ChangeStatusAsync and ChangePriorityAsync read to refuse a second change
    /// while one is in flight.
    /// </summary>
    public bool IsChangingStatus
    {
        get => _isChangingStatus;
        set => SetProperty(ref _isChangingStatus, value);
    }

    public bool IsChangingPriority
    {
        get => _isChangingPriority;
        set => SetProperty(ref _isChangingPriority, value);
    }

    public bool IsStatusExpanded
    {
        get => _isStatusExpanded;
        set => SetProperty(ref _isStatusExpanded, value);
    }

    public bool IsPriorityExpanded
    {
        get => _isPriorityExpanded;
        set => SetProperty(ref _isPriorityExpanded, value);
    }

    #endregion

    /// <summary>
    /// Returns false when there is no current user id. Checks the multi-assignee list first and
    /// falls back to the single AssigneeId, so a user listed in either one counts.
    /// </summary>
    private bool IsCurrentUserAssignee(TaskDto task)
    {
        var userId = _currentUserService.UserId;
        if (userId is null)
            return false;

        if (task.AssigneeIds?.Contains(userId.Value) == true)
            return true;

        return task.AssigneeId == userId.Value;
    }

    /// <summary>
    /// Users may toggle their own chip; toggling someone else's chip needs CanRemoveAssignees. The
    /// new value is the inverse of what the chip shows, and it goes to the own-user or the per-user
    /// endpoint. A null reply leaves the view unchanged; otherwise the reply is applied and
    /// published.
    /// </summary>
    private async Task ToggleAssigneeCompletionAsync(AssigneeChipItem? chip)
    {
        if (chip is null || Task is null)
            return;

        if (!chip.IsCurrentUser && !CanRemoveAssignees)
            return;

        var isCompleted = !chip.IsCompleted;

        try
        {
            TaskDto? updated;
            if (chip.IsCurrentUser)
                updated = await _taskService.SetAssigneeCompletionAsync(Task.Id, isCompleted);
            else
                updated = await _taskService.SetAssigneeCompletionForUserAsync(Task.Id, chip.UserId, isCompleted);

            if (updated is null)
                return;

            await ApplyUpdatedTaskAsync(updated, notifyOthers: true);
        }
        catch (Exception)
        {
            ShowErrorMessage("Не удалось обновить отметку «Выполнено».");
        }
    }

    /// <summary>
    /// The event may come from another thread, so the work is posted to the UI dispatcher, and
    /// nothing happens without a current Application. The id is checked again after the await
    /// because another task may have been loaded in between. Checklists are then reloaded with
    /// unread notifications suppressed.
    /// </summary>
    private void OnRemoteTaskUpdated(TaskDto updated)
    {
        if (Task?.Id != updated.Id || _isApplyingLocalUpdate)
            return;

        System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            await ApplyUpdatedTaskAsync(updated).ConfigureAwait(true);
            if (Task?.Id == updated.Id)
            {
                _suppressChildCollectionUnreadNotifications = true;
                try
                {
                    await ChecklistsViewModel.LoadChecklistsAsync(Task.Id).ConfigureAwait(true);
                }
                finally
                {
                    _suppressChildCollectionUnreadNotifications = false;
                }
            }
        });
    }

    /// <summary>
    /// Refreshes every view of the task from one snapshot: names from the lookup maps, chip
    /// selection, permission flags, and assignee and auditor chips built from a fresh active-user
    /// list. notifyOthers is true only for changes made in this view; remote updates are not
    /// republished. The guard is reset in finally so a failed user fetch cannot block later remote
    /// updates.
    /// </summary>
    private async Task ApplyUpdatedTaskAsync(TaskDto updated, bool notifyOthers = false)
    {
        _isApplyingLocalUpdate = true;
        try
        {
            Task = updated;
            StatusName = GetStatusName(updated.StatusId);
            PriorityName = GetPriorityName(updated.PriorityId);

            foreach (var s in Statuses)
                s.IsSelected = s.Id == updated.StatusId;

            foreach (var p in Priorities)
                p.IsSelected = p.Id == updated.PriorityId;

            CanRemoveAssignees = updated.CanRemoveAssignees;
            CanChangeTaskStatus = updated.CanChangeTaskStatus;
            CanDelete = updated.CanDelete;

            var users = await _lookupService.GetUsersAsync(activeOnly: true);
            PopulateAssigneesAndAuditors(updated, users);

            if (notifyOthers)
                _taskUpdateNotifier.NotifyTaskUpdated(updated);
        }
        finally
        {
            _isApplyingLocalUpdate = false;
        }
    }

    #region Файлы задачи

    public ObservableCollection<TaskFileItem> AttachedFiles
    {
        get => _attachedFiles;
        set => SetProperty(ref _attachedFiles, value);
    }

    public bool IsLoadingFiles
    {
        get => _isLoadingFiles;
        set
        {
            if (SetProperty(ref _isLoadingFiles, value))
                ((AsyncRelayCommand)AttachFileCommand).RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Computed from the collection, so every method that changes AttachedFiles raises this
    /// property's change by hand.
    /// </summary>
    public bool HasAttachedFiles => AttachedFiles.Count > 0;

    /// <summary>
    /// The list is cleared only after the fetch returns, so a failed fetch keeps the old items.
    /// Each DTO is copied field by field into a TaskFileItem.
    /// </summary>
    private async Task LoadAttachedFilesAsync()
    {
        if (Task == null)
            return;

        IsLoadingFiles = true;
        try
        {
            var taskFiles = await _taskService.GetTaskFilesAsync(Task.Id);
            AttachedFiles.Clear();
            foreach (var file in taskFiles)
            {
                AttachedFiles.Add(new TaskFileItem
                {
                    TaskId = file.TaskId,
                    FileId = file.FileId,
                    FileName = file.FileName,
                    VirtualPath = file.VirtualPath,
                    FileSize = file.FileSize,
                    AttachmentType = file.AttachmentType,
                    Description = file.Description,
                    AttachedById = file.AttachedById,
                    AttachedByName = file.AttachedByName,
                    AttachedAt = file.AttachedAt,
                    AttachedVersionNumber = file.AttachedVersionNumber,
                    IsRequired = file.IsRequired,
                    MimeType = file.MimeType,
                });
            }
            OnPropertyChanged(nameof(HasAttachedFiles));
        }
        catch (Exception)
        {
            ShowErrorMessage("Не удалось загрузить список файлов задачи.");
        }
        finally
        {
            IsLoadingFiles = false;
        }
    }

    /// <summary>
    /// Builds a fresh attach view model from the factory for each call and initializes it with the
    /// task and project ids before showing it.
    /// </summary>
    private async Task AttachFileAsync()
    {
        if (Task == null)
            return;

        try
        {
            var attachVm = _attachFileViewModelFactory();
            await attachVm.InitializeAsync(Task.Id, Task.ProjectId);

            object? result = null;
            // Tries the dialog hosts in this order and uses the first whose Show call does not
            // throw. If all of them throw, result stays null and nothing is reloaded.
            var dialogHostNames = new[] { "ProjectDetailDialogHost", "TasksDialogHost", "RootDialog" };
            foreach (var dialogIdentifier in dialogHostNames)
            {
                try
                {
                    result = await DialogHost.Show(attachVm, dialogIdentifier);
                    break;
                }
                catch (Exception)
                {
                    continue;
                }
            }
            
            // Если файлы были прикреплены, перезагружаем список.
            if (result is bool attached && attached)
            {
                // Only a result of true reloads the list. Afterwards, the last item of the
                // reloaded list is the one reported to the file change notifier.
                await LoadAttachedFilesAsync();
                var lastFile = AttachedFiles.LastOrDefault();
                if (lastFile != null)
                    _fileChangeNotifier.NotifyLocalAttach(Task.Id, Task.ProjectId, lastFile.FileId, lastFile.FileName, Task.Title);
            }
        }
        catch (Exception)
        {
            ShowErrorMessage("Не удалось открыть диалог прикрепления файлов.");
        }
    }

    private bool CanAttachFile()
    {
        return Task != null && !IsLoading && !IsLoadingFiles;
    }

    /// <summary>
    /// async void command handler that catches everything. The confirmation appears only when the
    /// main window's DataContext is a MainViewModel. A true reply from the server removes the item
    /// locally without a reload; false shows an error and keeps the item.
    /// </summary>
    private async void DetachFile(TaskFileItem? fileItem)
    {
        if (fileItem == null || Task == null)
            return;

        try
        {
            var mainWindow = System.Windows.Application.Current.MainWindow;
            if (mainWindow?.DataContext is MainViewModel)
            {
                var app = (App)System.Windows.Application.Current;
                var dialogService = app.Services.GetRequiredService<BrameLor.Wpf.Services.IDialogService>();
                
                var confirmationMessage = $"Вы уверены, что хотите открепить файл '{fileItem.FileName}' от задачи?";
                
                if (await dialogService.ShowConfirmationDialogAsync(confirmationMessage, "Подтверждение открепления"))
                {
                    var success = await _taskService.DetachFileFromTaskAsync(Task.Id, fileItem.FileId);
                    if (success)
                    {
                        AttachedFiles.Remove(fileItem);
                        OnPropertyChanged(nameof(HasAttachedFiles));
                        _fileChangeNotifier.NotifyLocalDetach(Task.Id, Task.ProjectId, fileItem.FileId, fileItem.FileName, Task.Title);
                    }
                    else
                    {
                        ShowErrorMessage("Не удалось открепить файл от задачи.");
                    }
                }
            }
        }
        catch (Exception)
        {
            ShowErrorMessage("Произошла ошибка при откреплении файла.");
        }
    }

    /// <summary>
    /// async void, so callers such as OpenAttachedFileByIdAsync cannot await it or see its errors;
    /// every outcome is reported through ShowErrorMessage. A false reply from OpenFileAsync is
    /// reported as the virtual drive not running.
    /// </summary>
    private async void OpenFile(TaskFileItem? fileItem)
    {
        if (fileItem == null)
            return;

        try
        {
            // Проверяем, есть ли virtualPath
            if (string.IsNullOrWhiteSpace(fileItem.VirtualPath))
            {
                ShowErrorMessage("У файла отсутствует виртуальный путь. Невозможно открыть.");
                return;
            }

            var success = await _fileService.OpenFileAsync(fileItem.VirtualPath);
            if (!success)
            {
                ShowErrorMessage("VFS не запущен. Запустите виртуальный диск для открытия файлов.");
            }
        }
        catch (Exception ex)
        {
            ShowErrorMessage($"Не удалось открыть файл: {ex.Message}");
        }
    }

    /// <summary>Открывает вложение из ссылки после загрузки списка файлов.</summary>
    public async Task OpenAttachedFileByIdAsync(Guid fileId)
    {
        // Polls every 100 ms while files are loading, at most 50 times (about five seconds), and
        // then searches whatever the list holds. A file id that is not among the attachments
        // produces an error message.
        var guard = 0;
        while (IsLoadingFiles && guard++ < 50)
            await System.Threading.Tasks.Task.Delay(100);

        var item = AttachedFiles.FirstOrDefault(f => f.FileId == fileId);
        if (item == null)
        {
            ShowErrorMessage("Файл из ссылки не найден среди вложений задачи.");
            return;
        }

        OpenFile(item);
    }

    /// <summary>
    /// Requires a non-blank mobile URL and a loaded task whose id is not Guid.Empty.
    /// </summary>
    private bool CanCopyDeepLinks()
    {
        return !string.IsNullOrWhiteSpace(_mobileAppUrl) && Task?.Id is { } id && id != Guid.Empty;
    }

    /// <summary>
    /// Repeats the CanExecute check, so a direct Execute call still shows the configuration message
    /// instead of building a link. Clipboard errors are reported rather than thrown.
    /// </summary>
    private void CopyTaskLink()
    {
        if (!CanCopyDeepLinks() || Task is null || string.IsNullOrWhiteSpace(_mobileAppUrl))
        {
            ShowErrorMessage("Ссылка мобильного приложения не настроена (MobileApp:Url).");
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(BrameLorDeepLinkHelper.BuildTaskUrl(_mobileAppUrl, Task.Id, Task.Title));
            ShowInfoMessage("Ссылка на задачу скопирована.");
        }
        catch (Exception ex)
        {
            ShowErrorMessage($"Не удалось скопировать ссылку: {ex.Message}");
        }
    }

    /// <summary>
    /// Without a file or a loaded task it returns silently, unlike the missing-URL case, which
    /// shows a message.
    /// </summary>
    private void CopyFileLink(TaskFileItem? fileItem)
    {
        if (fileItem == null || Task == null)
            return;

        if (!CanCopyDeepLinks() || string.IsNullOrWhiteSpace(_mobileAppUrl))
        {
            ShowErrorMessage("Ссылка мобильного приложения не настроена (MobileApp:Url).");
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(BrameLorDeepLinkHelper.BuildFileUrl(_mobileAppUrl, fileItem.FileId, fileItem.FileName));
            ShowInfoMessage("Ссылка на файл скопирована.");
        }
        catch (Exception ex)
        {
            ShowErrorMessage($"Не удалось скопировать ссылку: {ex.Message}");
        }
    }

    /// <summary>
    /// Queues the message on the main view model's snackbar queue; failures are swallowed, as in
    /// ShowErrorMessage.
    /// </summary>
    private void ShowInfoMessage(string message)
    {
        try
        {
            var mainWindow = System.Windows.Application.Current.MainWindow;
            if (mainWindow?.DataContext is MainViewModel mainViewModel)
            {
                mainViewModel.SnackbarMessageQueue.Enqueue(message);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Opens the project files view at the folder that contains the file, passing the shown project
    /// name along.
    /// </summary>
    private void ShowInBrameLorExplorer(TaskFileItem? fileItem)
    {
        if (fileItem == null || Task == null)
            return;

        if (string.IsNullOrWhiteSpace(fileItem.VirtualPath))
        {
            ShowErrorMessage("У файла отсутствует виртуальный путь. Невозможно открыть папку.");
            return;
        }

        try
        {
            // Backslashes become slashes, a trailing slash is dropped, and everything before the
            // last slash is the folder. For example, \Docs\Specs\a.pdf becomes /Docs/Specs/a.pdf
            // with its last slash at index 11, giving /Docs/Specs. /a.pdf has its slash at 0 and
            // gives /. a.pdf has no slash, so the whole string is passed on.
            var normalizedPath = fileItem.VirtualPath.Replace('\\', '/').TrimEnd('/');
            var lastSlashIndex = normalizedPath.LastIndexOf('/');
            var folderPath = lastSlashIndex > 0 ? normalizedPath.Substring(0, lastSlashIndex) : (lastSlashIndex == 0 ? "/" : normalizedPath);

            var mainWindow = System.Windows.Application.Current.MainWindow;
            if (mainWindow?.DataContext is MainViewModel mainViewModel)
            {
                mainViewModel.NavigateToProjectFilesFolder(
                    Task.ProjectId,
                    folderPath,
                    projectName: ProjectName);
            }
        }
        catch (Exception ex)
        {
            ShowErrorMessage($"Не удалось открыть проводник: {ex.Message}");
        }
    }

    #endregion

    /// <summary>
    /// Subscribes at most once while the flag is set; DetachFromTaskUpdateNotifier clears the flag
    /// when it unsubscribes.
    /// </summary>
    private void EnsureChildCollectionsSubscriptions()
    {
        if (_childCollectionsSubscribed)
            return;

        CommentsViewModel.Comments.CollectionChanged += OnChildCollectionsChanged;
        ChecklistsViewModel.Checklists.CollectionChanged += OnChildCollectionsChanged;
        _childCollectionsSubscribed = true;
    }

    /// <summary>
    /// Any add, remove or reset in comments or checklists tells the notifier that this task's
    /// unread counters may have changed. This is skipped while no task is loaded or while a reload
    /// has set the suppression flag.
    /// </summary>
    private void OnChildCollectionsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (Task == null)
            return;
        if (_suppressChildCollectionUnreadNotifications)
            return;
        _taskUpdateNotifier.NotifyTaskUnreadCountersChanged(Task.Id);
    }

    /// <summary>
    /// Filters by task id before dispatching. An attach reloads the whole list from the server. A
    /// detach removes the item with the payload's FileId locally. A payload flagged as neither
    /// changes nothing.
    /// </summary>
    private void OnTaskFileChanged(TaskFileChangedClientModel payload)
    {
        if (Task == null || payload.TaskId != Task.Id)
            return;

        System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            if (payload.IsAttached)
            {
                await LoadAttachedFilesAsync().ConfigureAwait(true);
                return;
            }

            if (payload.IsDetached)
            {
                var removed = AttachedFiles.FirstOrDefault(f => f.FileId == payload.FileId);
                if (removed != null)
                {
                    AttachedFiles.Remove(removed);
                    OnPropertyChanged(nameof(HasAttachedFiles));
                }
            }
        });
    }

    #region Управление исполнителями и постановщиками

    /// <summary>
    /// A record, so chips with equal Id, FullName and Email compare equal, and Remove on the chip
    /// collections matches by that value equality.
    /// </summary>
    public record UserChipItem(long Id, string FullName, string Email);

    public ICommand NavigateToProjectCommand { get; private set; } = null!;
    public ICommand ToggleEditTitleCommand { get; private set; } = null!;
    public ICommand SaveTitleCommand { get; private set; } = null!;
    public ICommand CancelEditTitleCommand { get; private set; } = null!;
    public ICommand ToggleEditDescriptionCommand { get; private set; } = null!;
    public ICommand SaveDescriptionCommand { get; private set; } = null!;
    public ICommand CancelEditDescriptionCommand { get; private set; } = null!;
    public ICommand RemoveAssigneeCommand { get; private set; } = null!;
    public ICommand RemoveAuditorCommand { get; private set; } = null!;

    /// <summary>
    /// Picking a user starts the add-and-save without awaiting it. AddAssigneeAndSaveAsync then
    /// writes null to the backing field and raises the change, which clears the picker.
    /// </summary>
    public UserChipItem? AssigneePick
    {
        get => _assigneePick;
        set
        {
            if (SetProperty(ref _assigneePick, value) && value is not null)
            {
                _ = AddAssigneeAndSaveAsync(value);
            }
        }
    }

    /// <summary>
    /// Same pattern as AssigneePick, for auditors.
    /// </summary>
    public UserChipItem? AuditorPick
    {
        get => _auditorPick;
        set
        {
            if (SetProperty(ref _auditorPick, value) && value is not null)
            {
                _ = AddAuditorAndSaveAsync(value);
            }
        }
    }

    public bool IsEditingTitle
    {
        get => _isEditingTitle;
        set => SetProperty(ref _isEditingTitle, value);
    }

    public bool IsEditingDescription
    {
        get => _isEditingDescription;
        set => SetProperty(ref _isEditingDescription, value);
    }

    public string EditableTitle
    {
        get => _editableTitle;
        set => SetProperty(ref _editableTitle, value);
    }

    public string? EditableDescription
    {
        get => _editableDescription;
        set => SetProperty(ref _editableDescription, value);
    }

    /// <summary>
    /// Every real change starts a save at once. Loading code must therefore write _selectedDeadline
    /// directly, as PopulateAssigneesAndAuditors does, to avoid saving on load.
    /// </summary>
    public DateTime? SelectedDeadline
    {
        get => _selectedDeadline;
        set
        {
            if (SetProperty(ref _selectedDeadline, value))
                _ = SaveDeadlineAsync();
        }
    }

    private void InitializeInlineEditingCommands()
    {
        NavigateToProjectCommand = new RelayCommand(_ => NavigateToProject());
        ToggleEditTitleCommand = new RelayCommand(_ => ToggleEditTitle());
        // SaveTitleCommand is disabled while the edited title is blank.
        SaveTitleCommand = new AsyncRelayCommand(SaveTitleAsync, () => !string.IsNullOrWhiteSpace(EditableTitle));
        CancelEditTitleCommand = new RelayCommand(_ => CancelEditTitle());
        ToggleEditDescriptionCommand = new RelayCommand(_ => ToggleEditDescription());
        SaveDescriptionCommand = new AsyncRelayCommand(SaveDescriptionAsync);
        CancelEditDescriptionCommand = new RelayCommand(_ => CancelEditDescription());
        // Both remove commands, for assignees and for auditors alike, are enabled only while
        // CanRemoveAssignees is true.
        RemoveAssigneeCommand = new RelayCommand(user => _ = RemoveAssigneeAndSaveAsync(user as AssigneeChipItem), _ => CanRemoveAssignees);
        RemoveAuditorCommand = new RelayCommand(user => _ = RemoveAuditorAndSaveAsync(user as UserChipItem), _ => CanRemoveAssignees);
    }

    /// <summary>
    /// Rebuilds all four chip collections from the active-user list, ordered by FullName. Each user
    /// goes to either the selected or the available assignees and, independently, to either the
    /// selected or the available auditors. Assigned ids whose user is not in the list get no chip.
    /// With no users at all, every collection stays empty, and the editable title, description and
    /// deadline are left as they were.
    /// </summary>
    private void PopulateAssigneesAndAuditors(TaskDto task, IEnumerable<UserDto>? users)
    {
        SelectedAssignees.Clear();
        SelectedAuditors.Clear();
        AvailableAssignees.Clear();
        AvailableAuditors.Clear();

        var userList = users?.ToList() ?? new List<UserDto>();
        if (userList.Count == 0)
        {
            AssigneeName = "Не назначен";
            return;
        }

        HashSet<long> selectedAssigneeIds;
        // The assignee source is the AssigneeIds list when it has entries, otherwise the single
        // AssigneeId, otherwise none.
        if (task.AssigneeIds?.Count > 0)
        {
            selectedAssigneeIds = task.AssigneeIds.ToHashSet();
        }
        else if (task.AssigneeId.HasValue)
        {
            selectedAssigneeIds = [task.AssigneeId.Value];
        }
        else
        {
            selectedAssigneeIds = [];
        }

        var selectedAuditorIds = task.AuditorIds?.ToHashSet() ?? [];
        // ToDictionary throws if two progress entries share a UserId.
        var progressByUserId = task.AssigneeProgress?.ToDictionary(p => p.UserId) ?? new Dictionary<long, TaskAssigneeProgressDto>();
        var currentUserId = _currentUserService.UserId;

        // Completion may be toggled when the user may change the status or the status is not
        // terminal. A status id missing from the map has no name and counts as non-terminal, so
        // toggling stays allowed.
        var currentStatusName = _statusLookup.GetValueOrDefault(task.StatusId);
        var isTerminalStatus = !string.IsNullOrWhiteSpace(currentStatusName)
            && TaskStatusNames.TerminalStatuses.Contains(currentStatusName);
        var canToggleCompletion = task.CanChangeTaskStatus || !isTerminalStatus;

        foreach (var user in userList.OrderBy(u => u.FullName))
        {
            if (selectedAssigneeIds.Contains(user.Id))
            {
                progressByUserId.TryGetValue(user.Id, out var progress);
                var isCurrentUser = currentUserId is not null && user.Id == currentUserId.Value;
                SelectedAssignees.Add(new AssigneeChipItem(
                    user.Id,
                    user.FullName,
                    user.Email,
                    isCurrentUser,
                    progress,
                    canToggleCompletion,
                    task.CanRemoveAssignees));
            }
            else
            {
                AvailableAssignees.Add(new UserChipItem(user.Id, user.FullName, user.Email));
            }

            if (selectedAuditorIds.Contains(user.Id))
            {
                SelectedAuditors.Add(new UserChipItem(user.Id, user.FullName, user.Email));
            }
            else
            {
                AvailableAuditors.Add(new UserChipItem(user.Id, user.FullName, user.Email));
            }
        }

        AssigneeName = SelectedAssignees.Count > 0
            ? string.Join(", ", SelectedAssignees.Select(a => a.FullName))
            : "Не назначен";

        // The deadline goes into the backing field so the SelectedDeadline setter does not start a
        // save; the change is raised by hand for the binding.
        EditableTitle = task.Title;
        EditableDescription = task.Description;
        _selectedDeadline = task.DeadlineAt;
        OnPropertyChanged(nameof(SelectedDeadline));
    }

    private void NavigateToProject()
    {
        if (Task == null || Task.ProjectId == Guid.Empty)
            return;

        if (System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel mainViewModel)
            mainViewModel.NavigateToProjectTasksTab(Task.ProjectId, projectName: ProjectName);
    }

    /// <summary>
    /// Each toggle reloads EditableTitle from Task, so text typed before toggling off is discarded.
    /// </summary>
    private void ToggleEditTitle()
    {
        if (Task is null) return;
        EditableTitle = Task.Title;
        IsEditingTitle = !IsEditingTitle;
    }

    private void CancelEditTitle()
    {
        EditableTitle = Task?.Title ?? string.Empty;
        IsEditingTitle = false;
    }

    /// <summary>
    /// Saves the trimmed title with the other fields taken from Task. Editing closes after the call
    /// even if the save failed, because ExecuteSaveAsync reports errors itself instead of throwing.
    /// </summary>
    private async Task SaveTitleAsync()
    {
        if (Task is null || string.IsNullOrWhiteSpace(EditableTitle)) return;
        await SaveTaskFieldsAsync(EditableTitle.Trim(), Task.Description, Task.StatusId, Task.PriorityId, Task.DeadlineAt);
        IsEditingTitle = false;
    }

    private void ToggleEditDescription()
    {
        if (Task is null) return;
        EditableDescription = Task.Description;
        IsEditingDescription = !IsEditingDescription;
    }

    private void CancelEditDescription()
    {
        EditableDescription = Task?.Description;
        IsEditingDescription = false;
    }

    private async Task SaveDescriptionAsync()
    {
        if (Task is null) return;
        await SaveTaskFieldsAsync(Task.Title, EditableDescription, Task.StatusId, Task.PriorityId, Task.DeadlineAt);
        IsEditingDescription = false;
    }

    /// <summary>
    /// Returns when another save is running, so that pick is not sent although SelectedDeadline
    /// keeps it. The time of day is dropped and the result is marked UTC without conversion: 15:30
    /// on some day becomes 00:00 UTC of that same day.
    /// </summary>
    private async Task SaveDeadlineAsync()
    {
        if (Task is null || _isSavingField) return;
        var deadline = SelectedDeadline is { } d
            ? DateTime.SpecifyKind(d.Date, DateTimeKind.Utc)
            : (DateTime?)null;
        await SaveTaskFieldsAsync(Task.Title, Task.Description, Task.StatusId, Task.PriorityId, deadline);
    }

    /// <summary>
    /// A user who is already an assignee only clears the picker. Otherwise a chip is added at once
    /// with no progress, completion toggling allowed and removal not allowed. These placeholder
    /// values last until the save reloads the task and rebuilds the chips.
    /// </summary>
    private async Task AddAssigneeAndSaveAsync(UserChipItem user)
    {
        if (SelectedAssignees.Any(u => u.UserId == user.Id))
        {
            _assigneePick = null;
            OnPropertyChanged(nameof(AssigneePick));
            return;
        }

        var isCurrentUser = _currentUserService.UserId is long uid && uid == user.Id;
        SelectedAssignees.Add(new AssigneeChipItem(user.Id, user.FullName, user.Email, isCurrentUser, null, true, false));
        AvailableAssignees.Remove(user);
        _assigneePick = null;
        OnPropertyChanged(nameof(AssigneePick));
        await SaveAssigneesAndAuditorsAsync();
    }

    /// <summary>
    /// Moves the chip back into the available list in name order, unless a chip with that id is
    /// already there, and then saves.
    /// </summary>
    private async Task RemoveAssigneeAndSaveAsync(AssigneeChipItem? user)
    {
        if (user is null) return;
        SelectedAssignees.Remove(user);
        var chip = new UserChipItem(user.UserId, user.FullName, user.Email);
        if (!AvailableAssignees.Any(u => u.Id == user.UserId))
            InsertSorted(AvailableAssignees, chip);
        await SaveAssigneesAndAuditorsAsync();
    }

    /// <summary>
    /// Moves the picked chip instance from the available to the selected auditors before saving; an
    /// id already selected only clears the picker.
    /// </summary>
    private async Task AddAuditorAndSaveAsync(UserChipItem user)
    {
        if (SelectedAuditors.Any(u => u.Id == user.Id))
        {
            _auditorPick = null;
            OnPropertyChanged(nameof(AuditorPick));
            return;
        }

        SelectedAuditors.Add(user);
        AvailableAuditors.Remove(user);
        _auditorPick = null;
        OnPropertyChanged(nameof(AuditorPick));
        await SaveAssigneesAndAuditorsAsync();
    }

    private async Task RemoveAuditorAndSaveAsync(UserChipItem? user)
    {
        if (user is null) return;
        SelectedAuditors.Remove(user);
        if (!AvailableAuditors.Any(u => u.Id == user.Id))
            InsertSorted(AvailableAuditors, user);
        await SaveAssigneesAndAuditorsAsync();
    }

    /// <summary>
    /// Inserts before the first item whose name is not less than the new one, comparing
    /// culture-aware and ignoring case. Inserting "carl" into Anna, Boris, Dmitri gives index 2.
    /// Order is kept only if the collection was already sorted this way.
    /// </summary>
    private static void InsertSorted(ObservableCollection<UserChipItem> collection, UserChipItem user)
    {
        var index = 0;
        while (index < collection.Count && string.Compare(collection[index].FullName, user.FullName, StringComparison.CurrentCultureIgnoreCase) < 0)
            index++;
        collection.Insert(index, user);
    }

    /// <summary>
    /// Sends the full current assignee and auditor id lists with the other task fields unchanged.
    /// The chips are not rolled back if the save fails, and AssigneeName is recomputed from them
    /// either way.
    /// </summary>
    private async Task SaveAssigneesAndAuditorsAsync()
    {
        if (Task is null) return;

        var assigneeIds = SelectedAssignees.Select(u => u.UserId).ToList();
        var auditorIds = SelectedAuditors.Select(u => u.Id).ToList();
        var command = new UpdateTaskCommand(
            Task.Id, Task.Title, Task.Description, null,
            Task.StatusId, Task.PriorityId, Task.DeadlineAt,
            AssigneeIds: assigneeIds, AuditorIds: auditorIds);

        await ExecuteSaveAsync(command);
        AssigneeName = SelectedAssignees.Count > 0 ? string.Join(", ", SelectedAssignees.Select(a => a.FullName)) : "Не назначен";
    }

    /// <summary>
    /// Used by the title, description and deadline edits. It passes the current chip lists, so
    /// updating one field leaves assignees and auditors as shown.
    /// </summary>
    private async Task SaveTaskFieldsAsync(string title, string? description, long statusId, long priorityId, DateTime? deadline)
    {
        if (Task is null) return;
        var assigneeIds = SelectedAssignees.Select(u => u.UserId).ToList();
        var auditorIds = SelectedAuditors.Select(u => u.Id).ToList();
        var command = new UpdateTaskCommand(
            Task.Id, title, description, null,
            statusId, priorityId, deadline,
            AssigneeIds: assigneeIds, AuditorIds: auditorIds);

        await ExecuteSaveAsync(command);
    }

    /// <summary>
    /// Single save path for inline edits; a call made while another save runs returns silently.
    /// After the update the task is fetched again and applied with notifyOthers, so the view shows
    /// what the server stored. Errors become messages, and the guard is released in finally.
    /// </summary>
    private async Task ExecuteSaveAsync(UpdateTaskCommand command)
    {
        if (_isSavingField) return;
        _isSavingField = true;
        try
        {
            await _taskService.UpdateTaskAsync(command);
            var updated = await _taskService.GetTaskByIdAsync(command.Id);
            if (updated is not null)
                await ApplyUpdatedTaskAsync(updated, notifyOthers: true);
        }
        catch (HttpRequestException httpEx)
        {
            var errorMessage = httpEx.StatusCode switch
            {
                System.Net.HttpStatusCode.Forbidden => "У вас нет прав для редактирования этой задачи.",
                System.Net.HttpStatusCode.NotFound => "Задача не найдена.",
                _ => $"Не удалось сохранить изменения: {httpEx.Message}",
            };
            ShowErrorMessage(errorMessage);
        }
        catch (Exception ex)
        {
            ShowErrorMessage($"Не удалось сохранить изменения: {ex.Message}");
        }
        finally
        {
            _isSavingField = false;
        }
    }

    #endregion
}
