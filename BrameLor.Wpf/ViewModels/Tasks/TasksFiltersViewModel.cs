/*
 * Holds the project, status and sort choices for a task list and turns them into a filtered,
 * ordered sequence of TaskDto. InitializeAsync fills the Projects and Statuses pickers, each
 * headed by a null-Id entry meaning no filter, and looks up the completed status id. Each setter
 * raises FiltersChanged only when the value really changes, so a listener can re-run Apply over
 * its tasks. Completed tasks stay hidden until a status is chosen explicitly.
 */
using System.Collections.ObjectModel;
using BrameLor.Application.Tasks.Common;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.ViewModels.Tasks;

public sealed class TasksFiltersViewModel : ViewModelBase
{
    private readonly ILookupService _lookupService;
    private Guid? _selectedProjectId;
    private long? _selectedStatusId;
    private TaskSortOption _sortOption;
    private long? _completedStatusId;

    public ObservableCollection<ProjectFilterItem> Projects { get; } = [];
    public ObservableCollection<StatusFilterItem> Statuses { get; } = [];

    public event Action? FiltersChanged;

    public Guid? SelectedProjectId
    {
        get => _selectedProjectId;
        set
        {
            if (SetProperty(ref _selectedProjectId, value))
            {
                FiltersChanged?.Invoke();
            }
        }
    }

    public long? SelectedStatusId
    {
        get => _selectedStatusId;
        set
        {
            if (SetProperty(ref _selectedStatusId, value))
            {
                FiltersChanged?.Invoke();
            }
        }
    }

    public TaskSortOption SortOption
    {
        get => _sortOption;
        set
        {
            if (SetProperty(ref _sortOption, value))
            {
                FiltersChanged?.Invoke();
            }
        }
    }

    public IReadOnlyList<SortOptionItem> SortOptionItems { get; } =
    [
        new(TaskSortOption.NewestFirst, "Сначала новые"),
        new(TaskSortOption.DeadlineAsc, "Срок: по возрастанию"),
        new(TaskSortOption.DeadlineDesc, "Срок: по убыванию")
    ];

    public TasksFiltersViewModel(ILookupService lookupService)
    {
        _lookupService = lookupService;
    }

    public async Task InitializeAsync(
        IReadOnlyCollection<TaskDto> tasks,
        IReadOnlyCollection<ProjectFilterItem> projects)
    {
        // Clearing first lets this run again without duplicate entries, and the "all" item stays
        // on top because it is added before the name-sorted list.
        Projects.Clear();
        Projects.Add(new ProjectFilterItem(null, "Все проекты"));

        foreach (var project in projects.OrderBy(p => p.Name))
        {
            Projects.Add(project);
        }

        Statuses.Clear();
        Statuses.Add(new StatusFilterItem(null, "Все статусы"));

        var taskStatuses = await _lookupService.GetTaskStatusesAsync(false);
        foreach (var status in taskStatuses.OrderBy(s => s.Name))
        {
            Statuses.Add(new StatusFilterItem(status.Id, status.Name));
        }

        // The match is by exact name, and if no status has that name the id stays null and Apply
        // hides nothing by status.
        _completedStatusId = taskStatuses.FirstOrDefault(s => s.Name == "Завершена")?.Id;
    }

    public IEnumerable<TaskDto> Apply(IEnumerable<TaskDto> source)
    {
        var filtered = source.AsEnumerable();

        if (SelectedProjectId is not null)
        {
            filtered = filtered.Where(t => t.ProjectId == SelectedProjectId.Value);
        }

        // A chosen status, even the completed one, shows only that status, while with no choice
        // completed tasks are left out.
        if (SelectedStatusId is not null)
        {
            filtered = filtered.Where(t => t.StatusId == SelectedStatusId.Value);
        }
        else if (_completedStatusId.HasValue)
        {
            filtered = filtered.Where(t => t.StatusId != _completedStatusId.Value);
        }

        // Missing deadlines go last in both directions: MaxValue puts them at the end of ascending
        // order and MinValue at the end of descending order.
        filtered = SortOption switch
        {
            TaskSortOption.DeadlineAsc => filtered.OrderBy(t => t.DeadlineAt ?? DateTime.MaxValue),
            TaskSortOption.DeadlineDesc => filtered.OrderByDescending(t => t.DeadlineAt ?? DateTime.MinValue),
            _ => filtered.OrderByDescending(t => ExtractReadableIdOrder(t.ReadableId))
        };

        return filtered;
    }

    private static long ExtractReadableIdOrder(string readableId)
    {
        if (string.IsNullOrWhiteSpace(readableId))
        {
            return 0;
        }

        // Only the digits are kept, so "T-42" gives 42 and "A1B2" gives 12, while an id with no
        // digits or a number too large for long gives 0, the same as an empty id.
        var digits = new string(readableId.Where(char.IsDigit).ToArray());
        return long.TryParse(digits, out var value) ? value : 0;
    }
}

public sealed record ProjectFilterItem(Guid? Id, string Name);

public sealed record StatusFilterItem(long? Id, string Name);

public sealed record SortOptionItem(TaskSortOption Value, string DisplayName);
