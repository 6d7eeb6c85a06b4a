/*
 * Builds a Gantt-style timeline of projects for a WPF view: LoadAsync fetches the project list
 * from the project service, lays out a grid of date cells, and fills the month headers, cell
 * headers and project bars that the view binds to. The zoom level sets how many days each
 * fixed-width cell covers, and changing it reloads everything. Bars are stacked into lanes so that
 * a bar, together with its tail, never overlaps another bar in the same lane. After the bars are
 * placed, the grid is widened if any tail runs past it. The bar commands navigate to a project's
 * detail view and pick a tab there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.ViewModels.Projects;

public sealed class ProjectTimelineViewModel : ViewModelBase
{
    /// <summary>
    /// Days covered by one cell at each zoom step; ZoomLevelIndex indexes this array, so index 0 is
    /// the most detailed view.
    /// </summary>
    private static readonly int[] ZoomLevelsDaysPerCell = [1, 2, 3, 7, 14, 30];

    private readonly IProjectService _projectService;
    private readonly INavigationService _navigationService;
    private readonly IProjectSnapshotCache _projectSnapshotCache;
    private bool _isLoading;
    private double _timelineWidth;
    private double _canvasHeight;
    private int _zoomLevelIndex;

    public const double CellWidth = 36;
    public const double BarHeight = 72;
    public const double RowHeight = 96;
    /// <summary>
    /// Short bars get a tail: any bar narrower than TailTriggerWidthPx gets extra width of
    /// TailExpansionFactor times its base width, capped at TailMaxWidthPx.
    /// </summary>
    public const double MinBarWidthPx = 96;
    public const double TailExpansionFactor = 4;
    public const double TailMaxWidthPx = 260;
    public const double TailTriggerWidthPx = 120;

    public double CurrentHorizontalScrollOffset { get; set; }
    public double CurrentVerticalScrollOffset { get; set; }
    public double InitialHorizontalScrollOffset { get; set; }
    public double InitialVerticalScrollOffset { get; set; }

    /// <summary>
    /// Clamped again, so a bad backing value still gives a valid zoom step.
    /// </summary>
    public int DaysPerCell => ZoomLevelsDaysPerCell[Math.Clamp(_zoomLevelIndex, 0, ZoomLevelsDaysPerCell.Length - 1)];

    public int ZoomLevelIndex
    {
        get => _zoomLevelIndex;
        set
        {
            // Out-of-range values are pulled to the nearest step, and a reload is started only
            // when the clamped value actually changes; the returned task is not awaited.
            var clamped = Math.Clamp(value, 0, ZoomLevelsDaysPerCell.Length - 1);
            if (SetProperty(ref _zoomLevelIndex, clamped))
                _ = LoadAsync();
        }
    }

    public ObservableCollection<TimelineMonthHeaderModel> MonthHeaders { get; } = [];
    public ObservableCollection<TimelineDayHeaderModel> DayHeaders { get; } = [];
    public ObservableCollection<ProjectTimelineBarModel> Bars { get; } = [];
    public ICommand OpenProjectSummaryFromBarCommand { get; }
    public ICommand OpenProjectFilesFromBarCommand { get; }
    public ICommand OpenProjectChatFromBarCommand { get; }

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

    public ProjectTimelineViewModel(
        IProjectService projectService,
        INavigationService navigationService,
        IProjectSnapshotCache projectSnapshotCache)
    {
        _projectService = projectService;
        _navigationService = navigationService;
        _projectSnapshotCache = projectSnapshotCache;

        // Each command opens the same detail view and differs only in the tab index it selects
        // afterwards.
        OpenProjectSummaryFromBarCommand = new AsyncRelayCommand<Guid>(id => OpenProjectAsync(id, 3));
        OpenProjectFilesFromBarCommand = new AsyncRelayCommand<Guid>(id => OpenProjectAsync(id, 0));
        OpenProjectChatFromBarCommand = new AsyncRelayCommand<Guid>(id => OpenProjectAsync(id, 2));
    }

    public async Task LoadAsync()
    {
        // A call made while a load is running returns at once, without reloading.
        if (IsLoading)
            return;

        IsLoading = true;
        try
        {
            // The collections are cleared before the fetch, so the view shows an empty timeline
            // while data loads.
            MonthHeaders.Clear();
            DayHeaders.Clear();
            Bars.Clear();

            var items = (await _projectService.GetProjectsTimelineAsync()).ToList();
            if (items.Count == 0)
            {
                TimelineWidth = 0;
                CanvasHeight = 0;
                return;
            }

            // Dates are cut to whole days; if every end date falls before the earliest start, the
            // range collapses to that single day.
            var minDate = items.Min(item => item.StartDate).Date;
            var maxDate = items.Max(item => item.EndDate).Date;
            if (maxDate < minDate)
                maxDate = minDate;

            // Inclusive day count divided by days per cell, rounded up; for example, 1 to 10
            // January at 3 days per cell gives ceil(10 / 3) = 4 cells.
            var cellCount = (int)Math.Ceiling(((maxDate.Date - minDate.Date).Days + 1) / (double)DaysPerCell);

            BuildDayHeaders(minDate, cellCount);

            var totalWidthPx = cellCount * CellWidth;
            MonthHeaders.AddRange(BuildMonthHeaders(minDate, maxDate, DaysPerCell));

            var lanes = new List<DateTime>();
            var maxLane = 0;
            // Processing bars by start date lets the greedy lane search below reuse the first lane
            // that is already free.
            foreach (var item in items.OrderBy(item => item.StartDate))
            {
                var startDate = item.StartDate.Date;
                // An end date before the start is treated as a one-day project.
                var endDate = item.EndDate.Date < startDate ? startDate : item.EndDate.Date;
                var startOffsetDays = (startDate - minDate).Days;
                var durationDays = Math.Max(1, (endDate - startDate).Days + 1);

                // The start is floored to the cell containing it, while the length is rounded up,
                // so any partial cell counts as a whole one.
                var startCell = (int)Math.Floor(startOffsetDays / (double)DaysPerCell);
                var duration = (int)Math.Ceiling(durationDays / (double)DaysPerCell);
                duration = Math.Max(1, duration);

                // Example at 1 day per cell: a 2-day project spans 72 px, which is raised to the
                // 96 px minimum. Because that is under 120 px, it gets a tail of min(260, 384) =
                // 260 px.
                var baseWidth = Math.Max(duration * CellWidth, MinBarWidthPx);
                var tailWidth = baseWidth < TailTriggerWidthPx
                    ? Math.Min(TailMaxWidthPx, baseWidth * TailExpansionFactor)
                    : 0;

                var occupancyWidth = baseWidth + tailWidth;
                // The lane is reserved for the bar plus its tail, converted back to days. In the
                // example, 356 px becomes ceil(356 / 36) = 10 cells, or 10 days, so the lane stays
                // busy until start + 9 days, or until the real end date if that is later.
                var occupiedCellCount = (int)Math.Ceiling(occupancyWidth / CellWidth);
                var occupiedDays = Math.Max(1, occupiedCellCount * DaysPerCell);
                var barOccupiedEndDate = startDate.AddDays(occupiedDays - 1);
                if (barOccupiedEndDate < endDate)
                    barOccupiedEndDate = endDate;

                // A lane is free when this bar starts strictly after the last day reserved in it;
                // if none is free, a new lane is opened at the bottom.
                var lane = 0;
                while (lane < lanes.Count)
                {
                    if (startDate > lanes[lane])
                        break;

                    lane++;
                }

                if (lane == lanes.Count)
                {
                    lanes.Add(barOccupiedEndDate);
                }
                else
                {
                    lanes[lane] = barOccupiedEndDate;
                }

                if (lane > maxLane)
                    maxLane = lane;

                Bars.Add(new ProjectTimelineBarModel(
                    item.ProjectId,
                    item.ProjectName,
                    startDate,
                    endDate,
                    NormalizeState(item.State),
                    FormatStatusName(item.State),
                    $"{startDate:dd.MM.yyyy} - {endDate:dd.MM.yyyy}",
                    startCell * CellWidth,
                    baseWidth,
                    tailWidth,
                    lane * RowHeight));
            }

            // The height covers every used lane plus a 24 px margin, and is never below
            // TailMaxWidthPx.
            var canvasHeight = (maxLane + 1) * RowHeight + 24;
            CanvasHeight = Math.Max(TailMaxWidthPx, canvasHeight);
            EnsureTimelineWidthCoversBars(minDate, cellCount, totalWidthPx);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void BuildDayHeaders(DateTime minDate, int cellCount)
    {
        for (var i = 0; i < cellCount; i++)
        {
            var date = minDate.AddDays(i * DaysPerCell);
            DayHeaders.Add(new TimelineDayHeaderModel(
                date,
                BuildCellLabel(date, DaysPerCell),
                IsWeekend(date)));
        }
    }

    private void EnsureTimelineWidthCoversBars(DateTime minDate, int cellCount, double gridWidth)
    {
        if (Bars.Count == 0)
        {
            TimelineWidth = gridWidth;
            return;
        }

        // Tails can reach past the date grid, because the grid only spans real project dates; in
        // that case the grid is extended.
        var maxBarEndPx = Bars.Max(bar => bar.Left + bar.VisualWidth);
        if (maxBarEndPx <= gridWidth)
        {
            TimelineWidth = gridWidth;
            return;
        }

        // For example, with a 144 px grid and a bar ending at 300 px, ceil(300 / 36) = 9 cells are
        // needed. Cell headers are appended from the current count up to 9, the width becomes 324
        // px, and the month headers are rebuilt to the new last date.
        var requiredCells = (int)Math.Ceiling(maxBarEndPx / CellWidth);
        while (DayHeaders.Count < requiredCells)
        {
            var index = DayHeaders.Count;
            var date = minDate.AddDays(index * DaysPerCell);
            DayHeaders.Add(new TimelineDayHeaderModel(
                date,
                BuildCellLabel(date, DaysPerCell),
                IsWeekend(date)));
        }

        TimelineWidth = requiredCells * CellWidth;
        var extendedMaxDate = minDate.AddDays(requiredCells * DaysPerCell - 1);
        MonthHeaders.Clear();
        MonthHeaders.AddRange(BuildMonthHeaders(minDate, extendedMaxDate, DaysPerCell));
    }

    private static string NormalizeState(string state)
    {
        // Maps the free-text state to a style key by matching a case-insensitive word stem;
        // anything unmatched counts as in progress.
        if (state.Contains("заверш", StringComparison.OrdinalIgnoreCase))
            return "completed";

        if (state.Contains("проср", StringComparison.OrdinalIgnoreCase))
            return "overdue";

        return "inProgress";
    }

    private static string FormatStatusName(string state)
    {
        if (string.IsNullOrWhiteSpace(state))
            return string.Empty;

        if (state.Contains("заверш", StringComparison.OrdinalIgnoreCase))
            return "Завершён";

        if (state.Contains("проср", StringComparison.OrdinalIgnoreCase))
            return "Просрочен";

        if (state.Contains("в работ", StringComparison.OrdinalIgnoreCase))
            return "В работе";

        // Other non-empty states are shown as given, with only the first letter capitalised using
        // Russian casing.
        return char.ToUpper(state[0], System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + state[1..];
    }

    private async Task OpenProjectAsync(Guid projectId, int tabIndex)
    {
        // The name comes from the loaded bar first; the snapshot cache fills in a missing name and
        // is the only source of the description.
        var projectName = Bars.FirstOrDefault(bar => bar.ProjectId == projectId)?.ProjectName;
        var description = string.Empty;

        if (_projectSnapshotCache.TryGetProject(projectId, out var snapshot))
        {
            projectName ??= snapshot.Name;
            description = snapshot.Description;
        }

        _navigationService.NavigateToProjectDetail(projectId, projectName, description);

        // The tab is set only if navigation left a project detail view as the current view model.
        // The method itself finishes synchronously.
        if (_navigationService.CurrentViewModel is ProjectDetailViewModel detailVm)
            detailVm.SelectedTabIndex = tabIndex;

        await Task.CompletedTask;
    }

    private static string BuildCellLabel(DateTime date, int daysPerCell)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

        if (daysPerCell <= 1)
        {
            // 1 день: день недели (пн) + число (1..31)
            var dayName = date.ToString("ddd", culture).Trim().TrimEnd('.');
            // Keeps at most two letters of the abbreviated day name, with any trailing period
            // removed, and capitalises the first.
            var shortName = dayName.Length >= 2 ? dayName[..2] : dayName;
            shortName = char.ToUpperInvariant(shortName[0]) + (shortName.Length > 1 ? shortName[1..] : "");
            return $"{shortName}, {date:dd}";
        }

        if (daysPerCell <= 3)
        {
            // 2–3 дня: только номер дня (01..31)
            return $"{date:dd}";
        }

        // The 14-day step falls through to the dd.MM label below, and the 30-day step uses the
        // month-and-year label.
        if (daysPerCell >= 30)
        {
            // 30 дней: месяц текстом + год (Окт 25)
            var monthName = date.ToString("MMM", culture).Trim().TrimEnd('.');
            monthName = char.ToUpperInvariant(monthName[0]) + (monthName.Length > 1 ? monthName[1..] : "");
            return $"{monthName} {date:yy}";
        }

        // 7–14 дней: dd.MM
        return $"{date:dd.MM}";
    }

    private static bool IsWeekend(DateTime date)
    {
        return date.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday;
    }

    private static IReadOnlyCollection<TimelineMonthHeaderModel> BuildMonthHeaders(
        DateTime minDate,
        DateTime maxDate,
        int daysPerCell)
    {
        var result = new List<TimelineMonthHeaderModel>();
        // Starts at the first day of the month containing minDate; each pass clips that month to
        // the minDate to maxDate range.
        var monthCursor = new DateTime(minDate.Year, minDate.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        while (monthCursor <= maxDate)
        {
            var monthStart = monthCursor < minDate ? minDate : monthCursor;
            var monthEnd = new DateTime(
                monthCursor.Year,
                monthCursor.Month,
                DateTime.DaysInMonth(monthCursor.Year, monthCursor.Month),
                0, 0, 0, DateTimeKind.Utc);
            if (monthEnd > maxDate)
                monthEnd = maxDate;

            var monthName = System.Globalization.CultureInfo.GetCultureInfo("ru-RU")
                .TextInfo
                .ToTitleCase(monthCursor.ToString("MMMM", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")));

            // Each month's width follows its share of days, so the widths add up to the day grid.
            // The last month is widened to the end of its final cell.
            var startPx = (monthStart.Date - minDate.Date).Days / (double)daysPerCell * CellWidth;
            var endCells = ((monthEnd.Date - minDate.Date).Days + 1) / (double)daysPerCell;
            // Only the last month is rounded up to a whole cell, matching the grid. For example,
            // at 7 days per cell from 20 January to 5 February, January is 12/7 × 36 ≈ 61.7 px,
            // and February runs from that point to ceil(17/7) = 3 cells, which is 108 px. The
            // headers therefore total exactly 3 cells.
            if (monthEnd.Date == maxDate.Date)
                endCells = Math.Ceiling(endCells);
            result.Add(new TimelineMonthHeaderModel(monthName, endCells * CellWidth - startPx));
            monthCursor = monthCursor.AddMonths(1);
        }

        return result;
    }
}

public sealed record TimelineMonthHeaderModel(
    string Title,
    double Width);

public sealed record TimelineDayHeaderModel(
    DateTime Date,
    string Label,
    bool IsWeekend);

public sealed record ProjectTimelineBarModel(
    Guid ProjectId,
    string ProjectName,
    DateTime StartDate,
    DateTime EndDate,
    string State,
    string StatusName,
    string DateRangeText,
    double Left,
    double Width,
    double TailWidth,
    double Top)
{
    /// <summary>
    /// This is the full drawn extent, including the tail, and it is what the timeline width is
    /// checked against.
    /// </summary>
    public double VisualWidth => Width + TailWidth;
    public bool HasTail => TailWidth > 0d;
}
