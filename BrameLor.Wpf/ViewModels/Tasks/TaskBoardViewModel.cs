using System.Collections.ObjectModel;
using System.Windows.Input;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Commands;
using BrameLor.Application.Tasks.Common;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.ViewModels.Tasks;

/// <summary>
/// One column of the board: a task status and the cards in it.
/// </summary>
public sealed class TaskBoardColumn
{
    public TaskBoardColumn(long statusId, string name)
    {
        StatusId = statusId;
        Name = name;
    }

    public long StatusId { get; }
    public string Name { get; }
    public ObservableCollection<TaskBoardCardModel> Cards { get; } = new();
}

/// <summary>
/// The board tab of "My tasks": a column per task status holding my tasks (as the shared filters
/// leave them); a card dropped on another column moves the task to that status.
/// </summary>
public class TaskBoardViewModel : ViewModelBase
{
    private readonly ITaskService _taskService;
    private readonly ILookupService _lookupService;
    private readonly IProjectService _projectService;
    private readonly ITaskUpdateNotifier _taskUpdateNotifier;
    private readonly TasksFiltersViewModel _filters;
    private readonly ICurrentUserService _currentUserService;
    private Dictionary<long, string> _priorityNames = new();
    private Dictionary<Guid, string> _projectNames = new();
    private bool _notifierDetached;
    private string? _errorMessage;

    public TaskBoardViewModel(
        ITaskService taskService,
        ILookupService lookupService,
        IProjectService projectService,
        ITaskUpdateNotifier taskUpdateNotifier,
        TasksFiltersViewModel filters,
        ICurrentUserService currentUserService)
    {
        _taskService = taskService;
        _lookupService = lookupService;
        _projectService = projectService;
        _taskUpdateNotifier = taskUpdateNotifier;
        _filters = filters;
        _currentUserService = currentUserService;

        MoveCardCommand = new AsyncRelayCommand<TaskBoardMoveRequest>(MoveCardAsync);
        OpenTaskDetailCommand = new AsyncRelayCommand<TaskBoardCardModel>(OpenTaskDetailAsync);

        _taskUpdateNotifier.TaskUpdated += OnTaskChanged;
        _taskUpdateNotifier.TaskCreated += OnTaskChanged;
        _taskUpdateNotifier.TaskDeleted += OnTaskDeleted;
    }

    public ObservableCollection<TaskBoardColumn> Columns { get; } = new();

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>Takes a <see cref="TaskBoardMoveRequest"/>: the dragged card and the status of the column it was dropped on.</summary>
    public ICommand MoveCardCommand { get; }

    public ICommand OpenTaskDetailCommand { get; }

    public void DetachFromTaskUpdateNotifier()
    {
        if (_notifierDetached)
            return;

        _taskUpdateNotifier.TaskUpdated -= OnTaskChanged;
        _taskUpdateNotifier.TaskCreated -= OnTaskChanged;
        _taskUpdateNotifier.TaskDeleted -= OnTaskDeleted;
        _notifierDetached = true;
    }

    public async Task LoadBoardAsync()
    {
        if (IsLoading)
            return;

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var statuses = (await _lookupService.GetTaskStatusesAsync()).ToList();
            _priorityNames = (await _lookupService.GetPrioritiesAsync()).ToDictionary(p => p.Id, p => p.Name);
            if (_projectNames.Count == 0)
                _projectNames = (await _projectService.GetProjectsAsync()).ToDictionary(p => p.Id, p => p.Name);

            var tasks = _filters.Apply(await _taskService.GetMyTasksAsync()).ToList();

            Columns.Clear();
            foreach (var status in statuses)
            {
                var column = new TaskBoardColumn(status.Id, status.Name);
                foreach (var task in tasks.Where(t => t.StatusId == status.Id))
                    column.Cards.Add(CreateCard(task, status.Name));
                Columns.Add(column);
            }
        }
        catch (Exception)
        {
            ErrorMessage = "Не удалось загрузить доску задач.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private TaskBoardCardModel CreateCard(TaskDto task, string statusName) =>
        new(new TaskDisplayModel(
            task,
            statusName,
            _priorityNames.GetValueOrDefault(task.PriorityId, task.PriorityId.ToString()),
            _projectNames.GetValueOrDefault(task.ProjectId, "—")));

    /// <summary>
    /// The task keeps its title, description, priority, deadline and people; only the status
    /// changes. The card moves after the server accepts.
    /// </summary>
    private async Task MoveCardAsync(TaskBoardMoveRequest? request)
    {
        if (request == null || request.Card.Task.Task.StatusId == request.TargetStatusId)
            return;

        var task = request.Card.Task.Task;

        try
        {
            await _taskService.UpdateTaskAsync(new UpdateTaskCommand(
                Id: task.Id,
                Title: task.Title,
                Description: task.Description,
                AssigneeId: null,
                StatusId: request.TargetStatusId,
                PriorityId: task.PriorityId,
                DeadlineAt: task.DeadlineAt));

            var moved = task with { StatusId = request.TargetStatusId };
            _taskUpdateNotifier.NotifyTaskUpdated(moved);
        }
        catch (Exception)
        {
            ErrorMessage = "Не удалось изменить статус задачи.";
        }
    }

    private async Task OpenTaskDetailAsync(TaskBoardCardModel? card)
    {
        if (card != null && System.Windows.Application.Current.MainWindow?.DataContext is MainViewModel mainViewModel)
            await mainViewModel.ShowTaskDetailAsync(card.Task.Task.Id);
    }

    /// <summary>A task changed anywhere moves to its status column (or leaves the board when the filters drop it).</summary>
    private void OnTaskChanged(TaskDto task)
    {
        var old = RemoveCard(task.Id);
        if (!_filters.Apply([task]).Any() || (old == null && !IsMine(task)))
            return;

        var column = Columns.FirstOrDefault(c => c.StatusId == task.StatusId);
        column?.Cards.Insert(0, CreateCard(task, column.Name));
    }

    private void OnTaskDeleted(Guid taskId) => RemoveCard(taskId);

    private TaskBoardCardModel? RemoveCard(Guid taskId)
    {
        foreach (var column in Columns)
        {
            var card = column.Cards.FirstOrDefault(c => c.Task.Task.Id == taskId);
            if (card != null)
            {
                column.Cards.Remove(card);
                return card;
            }
        }
        return null;
    }

    /// <summary>A task new to the board is shown only when it is one of mine, as GetMyTasksAsync lists them.</summary>
    private bool IsMine(TaskDto task) =>
        _currentUserService.UserId is { } userId
        && (task.AssigneeId == userId || task.AssigneeIds.Contains(userId) || task.AuditorIds.Contains(userId));
}
