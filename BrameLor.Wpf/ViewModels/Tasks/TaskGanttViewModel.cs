using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Tasks;

namespace BrameLor.Wpf.ViewModels.Tasks;

public sealed class TaskGanttViewModel : ViewModelBase
{
    private readonly ITaskService _taskService;
    private readonly ILookupService _lookupService;
    private readonly ITaskUpdateNotifier _taskUpdateNotifier;
    private readonly IUnreadCountersCoordinator _unreadCountersCoordinator;
    private readonly TasksFiltersViewModel _filters;
    private readonly IProjectService _projectService;
    private bool _isLoading;
    private bool _pendingReload;
    private bool _notifierDetached;
    private double _timelineWidth;
    private double _canvasHeight;
    private int _zoomLevelIndex;

    // Ряд уровней увеличения: шаг в днях на одну ячейку.
    private static readonly int[] ZoomLevelsDaysPerCell = { 1, 2, 3, 7, 14, 30 };

    public int DaysPerCell => ZoomLevelsDaysPerCell[Math.Clamp(_zoomLevelIndex, 0, ZoomLevelsDaysPerCell.Length - 1)];

    public int ZoomLevelIndex
    {
        get => _zoomLevelIndex;
        set
        {
            int clamped = Math.Clamp(value, 0, ZoomLevelsDaysPerCell.Length - 1);
            if (SetProperty(ref _zoomLevelIndex, clamped))
            {
                // Any zoom change rebuilds the whole layout, because the cell positions of all
                // bars depend on the days per cell.
                _ = LoadAsync();
            }
        }
    }
    public ICommand OpenTaskFromBarCommand { get; }
    public ICommand OpenTaskFilesFromBarCommand { get; }
    public ICommand OpenTaskCommentsFromBarCommand { get; }

    public ObservableCollection<TimelineMonthHeaderModel> MonthHeaders { get; } = new();
    public ObservableCollection<TimelineDayHeaderModel> DayHeaders { get; } = new();
    public ObservableCollection<TaskTimelineBarModel> Bars { get; } = new();

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public double TimelineWidth
    {
        get => _timelineWidth;
        set => SetProperty(ref _timelineWidth, value);
    }

    public double CanvasHeight
    {
        get => _canvasHeight;
        set => SetProperty(ref _canvasHeight, value);
    }

    public const double CellWidth = 36;
    public const double MinBarWidthPx = 48;
    public const double TailExpansionFactor = 4.0;
    public const double TailMaxWidthPx = 220.0;
    public const double TailTriggerWidthPx = 120.0;
    public const double RowHeight = 96;
    public const double BarHeight = 72;

    private Dictionary<Guid, string> _projectNames = new();
    private Dictionary<long, string> _statusLookup = new();

    public TaskGanttViewModel(
        ITaskService taskService,
        ILookupService lookupService,
        ITaskUpdateNotifier taskUpdateNotifier,
        IUnreadCountersCoordinator unreadCountersCoordinator,
        TasksFiltersViewModel filters,
        IProjectService projectService)
    {
        _taskService = taskService;
        _lookupService = lookupService;
        _taskUpdateNotifier = taskUpdateNotifier;
        _unreadCountersCoordinator = unreadCountersCoordinator;
        _filters = filters;
        _projectService = projectService;
        OpenTaskFromBarCommand = new AsyncRelayCommand<Guid>(id => OpenTaskAsync(id));
        OpenTaskFilesFromBarCommand = new AsyncRelayCommand<Guid>(id => OpenTaskAsync(id, TaskDetailOpenSection.Files));
        OpenTaskCommentsFromBarCommand = new AsyncRelayCommand<Guid>(id => OpenTaskAsync(id, TaskDetailOpenSection.Comments));

        _taskUpdateNotifier.TaskUpdated += OnTaskUpdated;
        _taskUpdateNotifier.TaskDeleted += OnTaskDeleted;
        _taskUpdateNotifier.TaskUnreadCountersChanged += OnTaskUnreadCountersChanged;
        _taskUpdateNotifier.TaskFileChanged += OnTaskFileChanged;
        _unreadCountersCoordinator.CountersUpdated += OnCoordinatorCountersUpdated;
    }

    public void DetachFromTaskUpdateNotifier()
    {
        // The flag makes detaching idempotent, so unsubscribing twice is harmless. Until this is
        // called, the notifier and coordinator keep this view model alive through their event
        // handlers.
        if (_notifierDetached)
        {
            return;
        }

        _taskUpdateNotifier.TaskUpdated -= OnTaskUpdated;
        _taskUpdateNotifier.TaskDeleted -= OnTaskDeleted;
        _taskUpdateNotifier.TaskUnreadCountersChanged -= OnTaskUnreadCountersChanged;
        _taskUpdateNotifier.TaskFileChanged -= OnTaskFileChanged;
        _unreadCountersCoordinator.CountersUpdated -= OnCoordinatorCountersUpdated;
        _notifierDetached = true;
    }

    /// <summary>
    /// Запрашивает у координатора агрегированное обновление счётчиков этой задачи.
    /// </summary>
    private void OnTaskUnreadCountersChanged(Guid taskId)
    {
        _unreadCountersCoordinator.RequestRefresh(taskId);
    }

    /// <summary>
    /// Событие загрузки/удаления файла: мгновенно обновляет локальный счётчик файлов бара
    /// и запрашивает обновление счётчиков непросмотренного у координатора.
    /// </summary>
    private void OnTaskFileChanged(TaskFileChangedClientModel payload)
    {
        int index = FindBarIndex(payload.TaskId);
        if (index >= 0)
        {
            TaskTimelineBarModel current = Bars[index];
            // Bars holds immutable records, so the item is replaced rather than mutated; the
            // replacement raises a collection change that the view can redraw.
            Bars[index] = current with { TotalFilesCount = payload.TotalFilesCount };
        }

        _unreadCountersCoordinator.RequestRefresh(payload.TaskId);
    }

    /// <summary>
    /// Применяет пачку счётчиков из <see cref="IUnreadCountersCoordinator"/> к
    /// локальным барам — без сетевого запроса.
    /// </summary>
    private void OnCoordinatorCountersUpdated(IReadOnlyCollection<TaskUnreadCountersModel> counters)
    {
        foreach (TaskUnreadCountersModel c in counters)
        {
            int index = FindBarIndex(c.TaskId);
            if (index >= 0)
            {
                TaskTimelineBarModel current = Bars[index];
                Bars[index] = current with
                {
                    TotalFilesCount = c.TotalFilesCount,
                    UnreadFilesCount = c.UnreadFilesCount,
                    TotalCommentsCount = c.TotalCommentsCount,
                    UnreadCommentsCount = c.UnreadCommentsCount
                };
            }
        }
    }


    private void OnTaskUpdated(BrameLor.Application.Tasks.Common.TaskDto updatedTask)
    {
        int index = FindBarIndex(updatedTask.Id);
        if (index < 0)
        {
            // A task that has no bar may now pass the filters, so only a reload can decide whether
            // it should appear.
            RequestPendingReload();
            return;
        }

        TaskTimelineBarModel current = Bars[index];
        // The bar's end is recomputed the same way as in LoadAsync: deadline or creation date,
        // never before the start. If the end date changed, the bar's position, width and lane
        // would all be stale, so a full reload is requested instead of an in-place patch.
        DateTime startDate = (updatedTask.DeadlineAt ?? current.StartDate).Date;
        if (startDate < current.StartDate.Date)
        {
            startDate = current.StartDate.Date;
        }

        if (startDate != current.EndDate.Date)
        {
            RequestPendingReload();
            return;
        }

        string statusName = _statusLookup.TryGetValue(updatedTask.StatusId, out var resolvedStatusName)
            ? resolvedStatusName
            : updatedTask.StatusId.ToString();

        string state = ResolveState(
            statusName,
            current.EndDate.Date,
            DateTime.UtcNow.Date);

        // If the project is not in the cached names, the bar keeps its current project name.
        string updatedProjectName = _projectNames.GetValueOrDefault(updatedTask.ProjectId, current.ProjectName);

        Bars[index] = current with
        {
            ProjectName = updatedProjectName,
            Title = updatedTask.Title,
            StatusName = statusName,
            State = state
        };
    }

    private void OnTaskDeleted(Guid taskId)
    {
        int index = FindBarIndex(taskId);
        if (index >= 0)
        {
            Bars.RemoveAt(index);
        }
    }

    private int FindBarIndex(Guid taskId)
    {
        for (int i = 0; i < Bars.Count; i++)
        {
            if (Bars[i].TaskId == taskId)
            {
                return i;
            }
        }

        return -1;
    }

    private void RequestPendingReload()
    {
        if (IsLoading)
        {
            _pendingReload = true;
            return;
        }

        _ = LoadAsync();
    }

    public async Task LoadAsync()
    {
        // Only one load runs at a time. A request that arrives during a load sets a flag, and the
        // finally block starts exactly one more load, however many requests came in.
        if (IsLoading)
        {
            _pendingReload = true;
            return;
        }

        IsLoading = true;
        try
        {
            MonthHeaders.Clear();
            DayHeaders.Clear();
            Bars.Clear();

            var statuses = await _lookupService.GetTaskStatusesAsync(false);
            _statusLookup = statuses.ToDictionary(item => item.Id, item => item.Name);
            var statusLookup = _statusLookup;

            // Project names are fetched only once per view model; later loads reuse the cache, so
            // projects created afterwards show "—" until a new instance is made.
            if (_projectNames.Count == 0)
            {
                var projects = await _projectService.GetProjectsAsync();
                _projectNames = projects.ToDictionary(p => p.Id, p => p.Name);
            }

            var myTasks = await _taskService.GetMyTasksAsync();
            // Filtering is done on the full task list, and only the ids are carried over to the
            // timeline items, so timeline items the filters would reject are dropped.
            var filteredIdSet = _filters.Apply(myTasks).Select(t => t.Id).ToHashSet();

            var items = (await _taskService.GetMyTasksTimelineAsync())
                .Where(i => filteredIdSet.Contains(i.Id))
                .ToList();

            if (items.Count == 0)
            {
                TimelineWidth = 0;
                CanvasHeight = 0;
                return;
            }

            DateTime minDate = items.Min(item => item.CreatedAt).Date;
            // The range ends at the latest deadline, or at the creation date where a task has no
            // deadline.
            DateTime maxDate = items.Max(item => item.DeadlineAt ?? item.CreatedAt).Date;
            if (maxDate < minDate)
            {
                maxDate = minDate;
            }

            // The day count is inclusive of both ends, so a single-day range gives 1.
            int totalDays = (maxDate.Date - minDate.Date).Days + 1;

            // Cells are rounded up so the last partial step still gets a header, e.g. 10 days at 7
            // days per cell gives 2 cells.
            int cellCount = (int)Math.Ceiling((double)totalDays / DaysPerCell);
            for (int i = 0; i < cellCount; i++)
            {
                DateTime cellStart = minDate.AddDays(i * DaysPerCell);
                DayHeaders.Add(new TimelineDayHeaderModel(cellStart, BuildCellLabel(cellStart, DaysPerCell), IsWeekend(cellStart)));
            }

            double gridWidth = cellCount * CellWidth;

            foreach (var monthHeader in BuildMonthHeaders(minDate, maxDate, DaysPerCell))
            {
                MonthHeaders.Add(monthHeader);
            }

            DateTime now = DateTime.UtcNow.Date;
            var laneEnds = new List<DateTime>();
            int maxLaneIndex = 0;

            // Счётчики файлов и комментариев для всех задач шкалы одним запросом.
            Dictionary<Guid, TaskUnreadCountersModel> unreadByTask;
            try
            {
                var batch = await _taskService.GetTasksUnreadCountersAsync(items.Select(i => i.Id).Distinct().ToArray());
                unreadByTask = batch.ToDictionary(c => c.TaskId, c => c);
            }
            catch (UnauthorizedAccessException)
            {
                // Нет доступа к счётчикам — плашки показываются с нулевыми счётчиками.
                unreadByTask = new Dictionary<Guid, TaskUnreadCountersModel>();
            }

            // Sorting by creation date is required by the lane search below; in any other order,
            // bars placed later could overlap bars already in a lane.
            foreach (var item in items.OrderBy(i => i.CreatedAt))
            {
                DateTime start = item.CreatedAt.Date;
                DateTime end = (item.DeadlineAt ?? item.CreatedAt).Date;
                if (end < start)
                {
                    end = start;
                }

                string statusName = statusLookup.TryGetValue(item.StatusId, out var resolvedStatus)
                    ? resolvedStatus
                    : item.StatusId.ToString();

                string state = ResolveState(statusName, end, now);

                int startDayIndex = (start - minDate).Days;
                int logicalWidthDays = Math.Max(1, (end - start).Days + 1);
                // The start is snapped down to its cell, so at coarse zoom a bar begins at the
                // start of the cell that contains its first day.
                int startCell = (int)Math.Floor((double)startDayIndex / DaysPerCell);

                // Логическая ширина: число ячеек, которые затрагивает задача.
                int logicalWidthCells = (int)Math.Ceiling((double)logicalWidthDays / DaysPerCell);
                logicalWidthCells = Math.Max(1, logicalWidthCells);
                double logicalWidthPx = Math.Max(logicalWidthCells * CellWidth, MinBarWidthPx);

                unreadByTask.TryGetValue(item.Id, out TaskUnreadCountersModel? counters);
                int totalFilesCount = counters?.TotalFilesCount ?? 0;
                int unreadFilesCount = counters?.UnreadFilesCount ?? 0;
                int totalCommentsCount = counters?.TotalCommentsCount ?? 0;
                int unreadCommentsCount = counters?.UnreadCommentsCount ?? 0;

                // Визуальная ширина: если логическая < 120 px, растягиваем × 4, но не > 220.
                double visualWidthPx = (logicalWidthPx < TailTriggerWidthPx)
                    ? Math.Min(TailMaxWidthPx, logicalWidthPx * TailExpansionFactor)
                    : 0;

                // Занятые ячейки для перекрытия: по ВИЗУАЛЬНОЙ ширине (а не по логической), чтобы хвосты
                // не наезжали на соседние плашки. Дата конца lane'а — фактический конец хвоста.
                int visualWidthCells = (int)Math.Ceiling((logicalWidthPx + visualWidthPx) / CellWidth);
                int visualWidthDays = Math.Max(1, visualWidthCells * DaysPerCell);
                DateTime visualEnd = start.AddDays(visualWidthDays - 1);

                int lane = 0;
                for (; lane < laneEnds.Count; lane++)
                {
                    // A lane is reused only when this task starts strictly after the lane's last
                    // occupied day, so a task starting on that same day moves down a row. This
                    // greedy first-fit placement only works because items are processed in
                    // CreatedAt order.
                    if (start > laneEnds[lane])
                    {
                        break;
                    }
                }

                if (lane == laneEnds.Count)
                {
                    laneEnds.Add(visualEnd);
                }
                else
                {
                    laneEnds[lane] = visualEnd;
                }

                if (lane > maxLaneIndex)
                {
                    maxLaneIndex = lane;
                }

                string resolvedProjectName = _projectNames.GetValueOrDefault(item.ProjectId, "—");

                Bars.Add(new TaskTimelineBarModel(
                    item.Id,
                    resolvedProjectName,
                    item.Title,
                    start,
                    end,
                    statusName,
                    state,
                    $"{start:dd.MM.yyyy} - {end:dd.MM.yyyy}",
                    startCell * CellWidth,
                    logicalWidthPx,
                    visualWidthPx,
                    lane * RowHeight,
                    totalFilesCount,
                    unreadFilesCount,
                    totalCommentsCount,
                    unreadCommentsCount));
            }

            // The canvas is never shorter than 260 px; the 24 px beyond the last row gives room
            // below the bottom bar.
            CanvasHeight = Math.Max(260, (maxLaneIndex + 1) * RowHeight + 24);
            EnsureTimelineWidthCoversBars(minDate, cellCount, gridWidth);
        }
        finally
        {
            // This runs even on an early return or an exception, so the loading flag is always
            // cleared and a queued reload still happens.
            IsLoading = false;

            if (_pendingReload)
            {
                _pendingReload = false;
                _ = LoadAsync();
            }
        }
    }

    /// <summary>
    /// Расширяет шкалу дат вправо так, чтобы плашки (логическая ширина + визуальное расширение),
    /// размещаемые по ячейкам, не обрезались границей Canvas.
    /// </summary>
    private void EnsureTimelineWidthCoversBars(DateTime minDate, int cellCount, double gridWidth)
    {
        if (Bars.Count == 0)
        {
            TimelineWidth = gridWidth;
            return;
        }

        // Bars with a tail can extend past the last date cell, so the grid and headers are widened
        // to the rightmost drawn edge.
        double maxRequiredWidth = Bars.Max(bar => bar.Left + bar.VisualWidth);
        if (maxRequiredWidth <= gridWidth)
        {
            TimelineWidth = gridWidth;
            return;
        }

        int extendedCellCount = (int)Math.Ceiling(maxRequiredWidth / CellWidth);

        while (DayHeaders.Count < extendedCellCount)
        {
            int index = DayHeaders.Count;
            DateTime cellStart = minDate.AddDays(index * DaysPerCell);
            DayHeaders.Add(new TimelineDayHeaderModel(cellStart, BuildCellLabel(cellStart, DaysPerCell), IsWeekend(cellStart)));
        }

        TimelineWidth = extendedCellCount * CellWidth;
        // Month headers are rebuilt up to the last day of the extended cells so their total width
        // keeps matching the day headers.
        DateTime extendedMaxDate = minDate.AddDays(extendedCellCount * DaysPerCell - 1);
        MonthHeaders.Clear();
        foreach (var monthHeader in BuildMonthHeaders(minDate, extendedMaxDate, DaysPerCell))
        {
            MonthHeaders.Add(monthHeader);
        }
    }

    private static string ResolveState(string statusName, DateTime endDate, DateTime nowDate)
    {
        // Completion is detected from substrings of the status name, Russian or English, because
        // no completion flag is available here. Completion takes precedence over overdue.
        if (statusName.Contains("заверш", StringComparison.OrdinalIgnoreCase)
            || statusName.Contains("done", StringComparison.OrdinalIgnoreCase)
            || statusName.Contains("complete", StringComparison.OrdinalIgnoreCase))
        {
            return "completed";
        }

        if (endDate < nowDate)
        {
            return "overdue";
        }

        return "inProgress";
    }

    private async Task OpenTaskAsync(Guid taskId)
    {
        await OpenTaskAsync(taskId, TaskDetailOpenSection.Default);
    }

    private async Task OpenTaskAsync(Guid taskId, TaskDetailOpenSection section)
    {
        // A detail view can only open while the main window's DataContext is a MainViewModel;
        // otherwise the command does nothing.
        var mainViewModel = (System.Windows.Application.Current.MainWindow as FrameworkElement)?.DataContext as MainViewModel;
        if (mainViewModel is not null)
        {
            await mainViewModel.ShowTaskDetailAsync(taskId, section);
        }
    }

    private static IReadOnlyCollection<TimelineMonthHeaderModel> BuildMonthHeaders(DateTime minDate, DateTime maxDate, int daysPerCell)
    {
        var result = new List<TimelineMonthHeaderModel>();
        // Month headers start from the first of the month holding minDate, and the first month is
        // clipped to minDate. Each month's width follows its share of days, so the widths add up
        // to the day-cell width; the last month is widened to the end of its final cell.
        var cursor = new DateTime(minDate.Year, minDate.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        while (cursor <= maxDate)
        {
            var monthStart = cursor < minDate ? minDate : cursor;
            var monthEnd = new DateTime(cursor.Year, cursor.Month, DateTime.DaysInMonth(cursor.Year, cursor.Month), 0, 0, 0, DateTimeKind.Utc);
            if (monthEnd > maxDate)
            {
                monthEnd = maxDate;
            }

            string title = CultureInfo.GetCultureInfo("ru-RU").TextInfo.ToTitleCase(cursor.ToString("MMMM", CultureInfo.GetCultureInfo("ru-RU")));
            double startPx = (monthStart.Date - minDate.Date).Days / (double)daysPerCell * TaskGanttViewModel.CellWidth;
            double endCells = ((monthEnd.Date - minDate.Date).Days + 1) / (double)daysPerCell;
            if (monthEnd.Date == maxDate.Date)
            {
                endCells = Math.Ceiling(endCells);
            }
            result.Add(new TimelineMonthHeaderModel(title, endCells * TaskGanttViewModel.CellWidth - startPx));
            cursor = cursor.AddMonths(1);
        }

        return result;
    }

    private static string BuildCellLabel(DateTime date, int daysPerCell)
    {
        CultureInfo culture = CultureInfo.GetCultureInfo("ru-RU");

        if (daysPerCell <= 1)
        {
            // Trailing dots are removed from the abbreviated day name before taking its first two
            // characters.
            string weekday = date.ToString("ddd", culture).Trim().TrimEnd('.');
            // Два первых символа с заглавной: «Пн, 18», «Сб, 15».
            string short2 = weekday.Length >= 2 ? weekday[..2] : weekday;
            short2 = char.ToUpperInvariant(short2[0]) + (short2.Length > 1 ? short2[1..] : "");
            return $"{short2}, {date:dd}";
        }

        if (daysPerCell <= 3)
        {
            return date.ToString("dd");
        }

        // At 30 days per cell the label is the short month name and two-digit year of the cell
        // start, even though a cell need not line up with a calendar month.
        if (daysPerCell >= 30)
        {
            string shortMonth = date.ToString("MMM", culture).Trim().TrimEnd('.');
            shortMonth = char.ToUpperInvariant(shortMonth[0]) + (shortMonth.Length > 1 ? shortMonth[1..] : "");
            return $"{shortMonth} {date:yy}";
        }

        return date.ToString("dd.MM");
    }

    private static bool IsWeekend(DateTime date)
    {
        return date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
    }
}

public sealed record TimelineMonthHeaderModel(string Title, double Width);
