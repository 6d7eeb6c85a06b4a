/*
 * Keeps an observable list of task cards for the current user and keeps it in step with
 * server-side changes. LoadTasksAsync fills lookup and project-name caches once, runs the fetched
 * tasks through the filters, builds cards and then fills their file, comment and checklist
 * counters in one batch. After that, notifier events add, replace or remove single cards, and
 * counter changes go through the unread-counters coordinator, whose CountersUpdated event writes
 * the numbers back onto matching cards. Commands open a task's detail view through the main
 * window's view model. DetachFromTaskUpdateNotifier undoes every subscription the constructor
 * makes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Tasks;

namespace BrameLor.Wpf.ViewModels.Tasks;

public class TaskListViewModel : ViewModelBase
{
    private readonly ITaskService _taskService;
    private readonly ILookupService _lookupService;
    private readonly ITaskUpdateNotifier _taskUpdateNotifier;
    private readonly IUnreadCountersCoordinator _unreadCountersCoordinator;
    private readonly TasksFiltersViewModel _filters;
    private readonly IProjectService _projectService;
    private readonly ICurrentUserService _currentUserService;
    /// <summary>
    /// Guards LoadTasksAsync against overlapping runs and feeds HasNoTasks, so the empty state is
    /// not shown while a load is still running.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Makes DetachFromTaskUpdateNotifier idempotent, so a second call does not try to unsubscribe
    /// again.
    /// </summary>
    private bool _notifierDetached;

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    /// <summary>
    /// Computed from two sources, so it raises no change notice by itself; every path that adds,
    /// removes or clears cards, or ends a load, raises it by hand.
    /// </summary>
    public bool HasNoTasks => !IsLoading && Tasks.Count == 0;

    public ICommand OpenTaskDetailCommand { get; }

    public ICommand OpenTaskFilesCommand { get; }

    public ICommand OpenTaskCommentsCommand { get; }

    public ICommand OpenTaskChecklistsCommand { get; }

    public ObservableCollection<TaskBoardCardModel> Tasks { get; } = new();

    /// <summary>
    /// These three caches are replaced as whole dictionaries, never edited in place. An id missing
    /// from them falls back to the numeric id text for status and priority, and to "—" for project.
    /// </summary>
    private Dictionary<Guid, string> _projectNames = new();
    private Dictionary<long, string> _statusLookup = new();
    private Dictionary<long, string> _priorityLookup = new();

    public TaskListViewModel(
        ITaskService taskService,
        ILookupService lookupService,
        ITaskUpdateNotifier taskUpdateNotifier,
        IUnreadCountersCoordinator unreadCountersCoordinator,
        TasksFiltersViewModel filters,
        IProjectService projectService,
        ICurrentUserService currentUserService)
    {
        _taskService = taskService;
        _lookupService = lookupService;
        _taskUpdateNotifier = taskUpdateNotifier;
        _unreadCountersCoordinator = unreadCountersCoordinator;
        _filters = filters;
        _projectService = projectService;
        _currentUserService = currentUserService;

        // The detail command takes a TaskDisplayModel, while the other three take the whole card,
        // so bindings must pass the matching object.
        OpenTaskDetailCommand = new AsyncRelayCommand<TaskDisplayModel>(OpenTaskDetailAsync);
        OpenTaskFilesCommand = new AsyncRelayCommand<TaskBoardCardModel>(OpenTaskFilesAsync);
        OpenTaskCommentsCommand = new AsyncRelayCommand<TaskBoardCardModel>(OpenTaskCommentsAsync);
        OpenTaskChecklistsCommand = new AsyncRelayCommand<TaskBoardCardModel>(OpenTaskChecklistsAsync);

        // These subscriptions let the notifier and coordinator keep a reference to this instance
        // until DetachFromTaskUpdateNotifier removes them.
        _taskUpdateNotifier.TaskDeleted += OnTaskDeleted;
        _taskUpdateNotifier.TaskUpdated += OnTaskUpdated;
        _taskUpdateNotifier.TaskCreated += OnTaskCreated;
        _taskUpdateNotifier.TaskUnreadCountersChanged += OnTaskUnreadCountersChanged;
        _taskUpdateNotifier.TaskFileChanged += OnTaskFileChanged;
        _unreadCountersCoordinator.CountersUpdated += OnCoordinatorCountersUpdated;
    }

    public void DetachFromTaskUpdateNotifier()
    {
        if (_notifierDetached)
            return;

        _taskUpdateNotifier.TaskDeleted -= OnTaskDeleted;
        _taskUpdateNotifier.TaskUpdated -= OnTaskUpdated;
        _taskUpdateNotifier.TaskCreated -= OnTaskCreated;
        _taskUpdateNotifier.TaskUnreadCountersChanged -= OnTaskUnreadCountersChanged;
        _taskUpdateNotifier.TaskFileChanged -= OnTaskFileChanged;
        _unreadCountersCoordinator.CountersUpdated -= OnCoordinatorCountersUpdated;
        _notifierDetached = true;
    }

    /// <summary>
    /// Called with a batch of counters after a refresh request. Ids with no matching card are
    /// skipped, and each item costs a linear search over Tasks.
    /// </summary>
    private void OnCoordinatorCountersUpdated(IReadOnlyCollection<TaskUnreadCountersModel> counters)
    {
        foreach (var item in counters)
        {
            var card = Tasks.FirstOrDefault(c => c.Task.Task.Id == item.TaskId);
            if (card is null)
                continue;
            card.AttachedFilesCount = item.TotalFilesCount;
            card.UnreadFilesCount = item.UnreadFilesCount;
            card.TotalCommentsCount = item.TotalCommentsCount;
            card.UnreadCommentsCount = item.UnreadCommentsCount;
            card.ChecklistTotalItemsCount = item.ChecklistTotalItemsCount;
            card.ChecklistCompletedItemsCount = item.ChecklistCompletedItemsCount;
        }
    }

    /// <summary>
    /// The total file count from the payload is shown at once. The unread numbers wait for the
    /// coordinator's refresh, which later overwrites all six counters.
    /// </summary>
    private void OnTaskFileChanged(TaskFileChangedClientModel payload)
    {
        var card = Tasks.FirstOrDefault(c => c.Task.Task.Id == payload.TaskId);
        if (card is null)
            return;

        card.AttachedFilesCount = payload.TotalFilesCount;
        _unreadCountersCoordinator.RequestRefresh(payload.TaskId);
    }

    private void OnTaskUnreadCountersChanged(Guid taskId)
    {
        _unreadCountersCoordinator.RequestRefresh(taskId);
    }

    private void RefreshUnreadCountersForTask(Guid taskId)
    {
        _unreadCountersCoordinator.RequestRefresh(taskId);
    }

    private void OnTaskDeleted(Guid taskId)
    {
        var existing = Tasks.FirstOrDefault(t => t.Task.Task.Id == taskId);
        if (existing is null)
            return;

        Tasks.Remove(existing);
        OnPropertyChanged(nameof(HasNoTasks));
    }

    /// <summary>
    /// The card is added only if the current user is the single assignee, one of the assignees or
    /// an auditor, and the card is not already listed. The task must also pass the active filters,
    /// which run on a one-item collection. For example, a task whose only link to the user is an
    /// AuditorId, but whose status the filters exclude, yields an empty filter result and is
    /// dropped.
    /// </summary>
    private void OnTaskCreated(TaskDto createdTask)
    {
        var userId = _currentUserService.UserId;
        if (!userId.HasValue)
            return;

        var isRelated = createdTask.AssigneeId == userId.Value
            || createdTask.AssigneeIds.Contains(userId.Value)
            || createdTask.AuditorIds.Contains(userId.Value);
        if (!isRelated)
            return;

        if (Tasks.Any(t => t.Task.Task.Id == createdTask.Id))
            return;

        var filteredCreatedTask = _filters.Apply([createdTask]).ToList();
        if (!filteredCreatedTask.Any())
            return;

        var display = new TaskDisplayModel(
            createdTask,
            GetStatusName(createdTask.StatusId),
            GetPriorityName(createdTask.PriorityId),
            _projectNames.GetValueOrDefault(createdTask.ProjectId, "—"));
        // New cards go to the top rather than into the load order, and their counters start at the
        // card defaults until the refresh answers.
        Tasks.Insert(0, new TaskBoardCardModel(display));
        OnPropertyChanged(nameof(HasNoTasks));
        RefreshUnreadCountersForTask(createdTask.Id);
    }

    /// <summary>
    /// The lookup runs over a copy of Tasks because ObservableCollection has no FindIndex. A task
    /// not yet listed goes through OnTaskCreated, so the user and filter checks apply to it. A task
    /// already listed is replaced without rerunning those checks.
    /// </summary>
    private void OnTaskUpdated(TaskDto updatedTask)
    {
        var index = Tasks.ToList().FindIndex(t => t.Task.Task.Id == updatedTask.Id);
        if (index < 0)
        {
            OnTaskCreated(updatedTask);
            return;
        }

        var old = Tasks[index];
        // A new card is built rather than patching the old one, so the display names are
        // recomputed. The six counters are copied over, so the numbers do not drop to zero until
        // the refresh arrives.
        var updatedCard = new TaskBoardCardModel(
            new TaskDisplayModel(
                updatedTask,
                GetStatusName(updatedTask.StatusId),
                GetPriorityName(updatedTask.PriorityId),
                _projectNames.GetValueOrDefault(updatedTask.ProjectId, "—")))
        {
            AttachedFilesCount = old.AttachedFilesCount,
            UnreadFilesCount = old.UnreadFilesCount,
            TotalCommentsCount = old.TotalCommentsCount,
            UnreadCommentsCount = old.UnreadCommentsCount,
            ChecklistTotalItemsCount = old.ChecklistTotalItemsCount,
            ChecklistCompletedItemsCount = old.ChecklistCompletedItemsCount
        };

        // Assigning by index raises a single Replace change, so bound views keep the card's
        // position.
        Tasks[index] = updatedCard;
        RefreshUnreadCountersForTask(updatedTask.Id);
    }

    private async Task OpenTaskDetailAsync(TaskDisplayModel? taskDisplayModel)
    {
        if (taskDisplayModel is null) return;

        try
        {
            // Nothing happens if the main window is missing or its DataContext is not a
            // MainViewModel.
            if (System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel mainViewModel)
                await mainViewModel.ShowTaskDetailAsync(taskDisplayModel.Task.Id);
        }
        catch (Exception)
        {
            // подавление исключения, чтобы команда не стала async void
        }
    }


    /// <summary>
    /// Returns the unfiltered list for building filter choices. It does not touch Tasks or
    /// IsLoading.
    /// </summary>
    public async Task<IReadOnlyCollection<TaskDto>> PeekTasksForFilterInitAsync()
    {
        return await _taskService.GetMyTasksAsync();
    }


    public async Task LoadTasksAsync()
    {
        if (IsLoading)
            return;

        IsLoading = true;
        // Cleared before any await, so stale cards never sit beside new ones. HasNoTasks stays
        // false while IsLoading is true.
        Tasks.Clear();

        try
        {
            // Runs again on each load while either dictionary is empty, so a failed lookup fetch
            // is retried next time.
            if (!_statusLookup.Any() || !_priorityLookup.Any())
                await LoadLookups();

            // Загружаем имена проектов
            if (_projectNames.Count == 0)
            {
                // Fetched only once per instance, so projects created later show "—" until a new
                // instance is made.
                var projects = await _projectService.GetProjectsAsync();
                _projectNames = projects.ToDictionary(p => p.Id, p => p.Name);
            }

            var filteredTasks = _filters.Apply(await _taskService.GetMyTasksAsync());
            var backendTasks = filteredTasks
                .Select(task => new TaskDisplayModel(
                    task,
                    GetStatusName(task.StatusId),
                    GetPriorityName(task.PriorityId),
                    _projectNames.GetValueOrDefault(task.ProjectId, "—")))
                .ToList();
            var loadedCards = new List<TaskBoardCardModel>();
            foreach (var task in backendTasks)
            {
                var card = new TaskBoardCardModel(task);
                Tasks.Add(card);
                loadedCards.Add(card);
            }

            // Only the cards from this load are sent, in a single batch request.
            await LoadUnreadCountersAsync(loadedCards);
        }
        finally
        {
            // In finally so the guard is released and the empty state refreshed even when a fetch
            // throws. The exception still reaches the caller.
            IsLoading = false;
            OnPropertyChanged(nameof(HasNoTasks));
        }
    }

    /// <summary>
    /// These three open the same detail view as OpenTaskDetailAsync but jump straight to one
    /// section.
    /// </summary>
    private async Task OpenTaskFilesAsync(TaskBoardCardModel? card)
    {
        if (card is null)
            return;
        if (System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel mainViewModel)
            await mainViewModel.ShowTaskDetailAsync(card.Task.Task.Id, TaskDetailOpenSection.Files);
    }

    private async Task OpenTaskCommentsAsync(TaskBoardCardModel? card)
    {
        if (card is null)
            return;
        if (System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel mainViewModel)
            await mainViewModel.ShowTaskDetailAsync(card.Task.Task.Id, TaskDetailOpenSection.Comments);
    }

    private async Task OpenTaskChecklistsAsync(TaskBoardCardModel? card)
    {
        if (card is null)
            return;
        if (System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel mainViewModel)
            await mainViewModel.ShowTaskDetailAsync(card.Task.Task.Id, TaskDetailOpenSection.Checklists);
    }

    /// <summary>
    /// An empty list makes no request. Ids are de-duplicated before the call, but ToDictionary
    /// would still throw if the service returned one TaskId twice, and the general catch would then
    /// zero every card.
    /// </summary>
    private async Task LoadUnreadCountersAsync(IReadOnlyCollection<TaskBoardCardModel> cards)
    {
        if (cards.Count == 0)
            return;

        try
        {
            var ids = cards.Select(c => c.Task.Task.Id).Distinct().ToArray();
            var unreadCounters = (await _taskService.GetTasksUnreadCountersAsync(ids))
                .ToDictionary(c => c.TaskId, c => c);

            foreach (var card in cards)
            {
                // A task the service left out is shown as having no files, comments or checklist
                // items rather than keeping earlier numbers.
                if (!unreadCounters.TryGetValue(card.Task.Task.Id, out var counters))
                {
                    card.AttachedFilesCount = 0;
                    card.UnreadFilesCount = 0;
                    card.TotalCommentsCount = 0;
                    card.UnreadCommentsCount = 0;
                    card.ChecklistTotalItemsCount = 0;
                    card.ChecklistCompletedItemsCount = 0;
                    continue;
                }

                card.AttachedFilesCount = counters.TotalFilesCount;
                card.UnreadFilesCount = counters.UnreadFilesCount;
                card.TotalCommentsCount = counters.TotalCommentsCount;
                card.UnreadCommentsCount = counters.UnreadCommentsCount;
                card.ChecklistTotalItemsCount = counters.ChecklistTotalItemsCount;
                card.ChecklistCompletedItemsCount = counters.ChecklistCompletedItemsCount;
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Просмотр карточек задач не должен падать из-за счётчиков; пользователь уже не авторизован.
        }
        catch
        {
            // Any other failure zeroes all counters, so the cards still render.
            foreach (var card in cards)
            {
                card.AttachedFilesCount = 0;
                card.UnreadFilesCount = 0;
                card.TotalCommentsCount = 0;
                card.UnreadCommentsCount = 0;
                card.ChecklistTotalItemsCount = 0;
                card.ChecklistCompletedItemsCount = 0;
            }
        }
    }


    /// <summary>
    /// Both dictionaries are assigned only after both calls succeed. If either call fails, the old
    /// dictionaries stay in place and names fall back to ids.
    /// </summary>
    private async Task LoadLookups()
    {
        try
        {
            var statuses = await _lookupService.GetTaskStatusesAsync(false);
            var priorities = await _lookupService.GetPrioritiesAsync(false);

            _statusLookup = statuses.ToDictionary(s => s.Id, s => s.Name);
            _priorityLookup = priorities.ToDictionary(p => p.Id, p => p.Name);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Example: if status 5 is not in the lookup, the method returns "5".
    /// </summary>
    public string GetStatusName(long statusId)
    {
        return _statusLookup.TryGetValue(statusId, out var name)
            ? name
            : statusId.ToString();
    }

    public string GetPriorityName(long priorityId)
    {
        return _priorityLookup.TryGetValue(priorityId, out var name)
            ? name
            : priorityId.ToString();
    }
    /// <summary>
    /// Keeps only the digit characters and parses them. For example, "TSK-0042" gives "0042" and
    /// then 42. Text with no digits, or with more digits than a long can hold, fails TryParse and
    /// gives 0.
    /// </summary>
    private static long ExtractReadableIdOrder(string readableId)
    {
        if (string.IsNullOrWhiteSpace(readableId))
            return 0;

        var digits = new string(readableId.Where(char.IsDigit).ToArray());
        return long.TryParse(digits, out var parsed) ? parsed : 0;
    }
}
