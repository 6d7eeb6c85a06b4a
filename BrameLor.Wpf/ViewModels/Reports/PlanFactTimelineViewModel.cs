/*
 * Builds a plan-versus-fact payment timeline that a WPF view binds to. It loads projects that are
 * not archived and have linked contracts, fetches each project's planned payments and actual
 * payment facts, and turns them into positioned bars plus day headers, month headers and lane
 * lines, all held in observable collections. LoadAsync drives the whole pass: it clears the
 * collections, sizes the grid from the display window and zoom, then asks ComputeBarGeometry for
 * each plan's pixel extent and AssignLane for its row. A single lane list is shared by every
 * project in a pass, so bars from different projects can sit in the same row. Changing the zoom or
 * closing a payment dialog runs LoadAsync again, and calls that overlap a running pass collapse
 * into one follow-up pass.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using BrameLor.Wpf.Services;
using BrameLor.Wpf.Services.Finance;
using BrameLor.Wpf.Services.Finance.Models;
using Microsoft.Extensions.Logging;
using MaterialDesignThemes.Wpf;

namespace BrameLor.Wpf.ViewModels.Reports;

public sealed class PlanFactTimelineViewModel : ViewModelBase
{
    /// <summary>
    /// Each cell is this many pixels wide and covers DaysPerCell days, so at weekly zoom one pixel
    /// stands for 7/36 of a day.
    /// </summary>
    public const double CellWidth = 36d;
    public const double RowHeight = 84d;
    public const double BarHeightCompact = 56d;
    public const double BarHeightWithComment = 72d;
    public const double BarHeight = 72d;
    public const double MinBarWidthPx = 96d;
    /// <summary>
    /// Bars narrower than TailTriggerWidthPx get an extra tail of four times their width, capped at
    /// TailMaxWidthPx. The content panel width is capped separately by MaxContentPanelWidthPx.
    /// </summary>
    public const double TailExpansionFactor = 4d;
    public const double TailMaxWidthPx = 260d;
    public const double TailTriggerWidthPx = 120d;
    public const double MaxContentPanelWidthPx = 400d;

    /// <summary>
    /// The zoom index selects days per cell. The default index 1 gives one cell per week.
    /// </summary>
    private static readonly int[] ZoomLevelsDaysPerCell = [1, 7, 30];

    private readonly IFinanceService _financeService;
    private readonly IProjectService _projectService;
    private readonly Func<PlannedPaymentsDialogViewModel> _plannedPaymentsDialogFactory;
    private readonly ILogger<PlanFactTimelineViewModel> _logger;
    private bool _isLoading;
    /// <summary>
    /// Set when LoadAsync is called while a pass is running, and consumed in that pass's finally
    /// block.
    /// </summary>
    private bool _reloadPending;
    private double _timelineWidth;
    private double _canvasHeight;
    private string? _emptyHint;

    public ObservableCollection<PlanFactMonthHeaderModel> MonthHeaders { get; } = new();
    public ObservableCollection<PlanFactDayHeaderModel> DayHeaders { get; } = new();
    public ObservableCollection<PlanFactBarModel> Bars { get; } = new();
    public ObservableCollection<PlanFactLaneLineModel> LaneLines { get; } = new();

    private int _zoomLevelIndex = 1;

    /// <summary>
    /// Clamped again so a bad index can never cause an out-of-range read.
    /// </summary>
    public int DaysPerCell => ZoomLevelsDaysPerCell[Math.Clamp(_zoomLevelIndex, 0, ZoomLevelsDaysPerCell.Length - 1)];
    public int ZoomLevelIndex
    {
        get => _zoomLevelIndex;
        set
        {
            // Out-of-range values are clamped rather than rejected. Only a real change starts a
            // reload, which is not awaited.
            var v = Math.Clamp(value, 0, ZoomLevelsDaysPerCell.Length - 1);
            if (SetProperty(ref _zoomLevelIndex, v))
                _ = LoadAsync();
        }
    }
    public ICommand AddPlannedPaymentCommand { get; }
    public ICommand EditPlannedPaymentCommand { get; }
    public string? EmptyHint
    {
        get => _emptyHint;
        set => SetProperty(ref _emptyHint, value);
    }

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

    public PlanFactTimelineViewModel(
        IFinanceService financeService,
        IProjectService projectService,
        Func<PlannedPaymentsDialogViewModel> plannedPaymentsDialogFactory,
        ILogger<PlanFactTimelineViewModel> logger)
    {
        _financeService = financeService;
        _projectService = projectService;
        _plannedPaymentsDialogFactory = plannedPaymentsDialogFactory;
        _logger = logger;
        AddPlannedPaymentCommand = new AsyncRelayCommand(OpenAddPaymentDialogAsync);
        EditPlannedPaymentCommand = new AsyncRelayCommand<PlanFactBarModel>(OpenEditPaymentDialogFromBarAsync);
    }

    /// <summary>
    /// Monthly zoom shows one year back and two years ahead of today. Finer zooms show three months
    /// back and six months ahead. Both ends are marked UTC so they compare consistently with the
    /// UTC plan dates.
    /// </summary>
    private (DateTime Min, DateTime Max) GetDisplayWindow(DateTime today)
    {
        if (DaysPerCell >= 30)
            return (
                DateTime.SpecifyKind(today.AddYears(-1), DateTimeKind.Utc),
                DateTime.SpecifyKind(today.AddYears(2), DateTimeKind.Utc));

        return (
            DateTime.SpecifyKind(today.AddMonths(-3), DateTimeKind.Utc),
            DateTime.SpecifyKind(today.AddMonths(6), DateTimeKind.Utc));
    }

    public async Task LoadAsync()
    {
        // Calls made while a load is running do not start a second pass at once. They mark a
        // reload, which runs when the current pass ends.
        if (IsLoading)
        {
            _reloadPending = true;
            return;
        }

        IsLoading = true;
        try
        {
            // Everything is cleared first so bars from a previous pass never mix with the new
            // ones.
            MonthHeaders.Clear();
            DayHeaders.Clear();
            Bars.Clear();
            LaneLines.Clear();
            EmptyHint = null;

            var today = DateTime.SpecifyKind(DateTime.UtcNow.Date, DateTimeKind.Utc);
            var (displayMin, displayMax) = GetDisplayWindow(today);
            var summaries = (await _financeService.GetProjectsSummaryAsync())
                .Where(p => !p.IsArchived && p.LinkedContractsCount > 0)
                .ToList();

            if (summaries.Count == 0)
            {
                TimelineWidth = 0;
                CanvasHeight = 0;
                EmptyHint = "Нет проектов с привязанными договорами 1С. Привяжите договор на вкладке «Финансы».";
                return;
            }

            var timelineRows = await _projectService.GetProjectsTimelineAsync();
            // ToDictionary throws on a duplicate ProjectId. That exception is handled by the catch
            // below, which shows the error hint.
            var timelineItems = timelineRows.ToDictionary(t => t.ProjectId, t => t.StartDate.Date);

            // Both ends of the window are inclusive. For example, a 275-day window at weekly zoom
            // gives ceil(275 / 7) = 40 cells, so the timeline is 1440 px wide.
            var totalDays = (displayMax - displayMin).Days + 1;
            var cellCount = Math.Max(1, (int)Math.Ceiling(totalDays / (double)DaysPerCell));
            BuildDayHeaders(displayMin, cellCount);
            BuildMonthHeadersFromCells(displayMin, cellCount);
            TimelineWidth = cellCount * CellWidth;

            // Holds, for each lane, the end date of the bar placed there last. It is shared across
            // all projects in this pass.
            var laneEnds = new List<DateTime>();
            var maxLaneIndex = 0;
            var barCount = 0;

            // Projects are taken in name order and plans in date order, so lane placement depends
            // on this order.
            foreach (var project in summaries.OrderBy(p => p.ProjectName))
            {
                var allPlans = await _financeService.GetPlannedPaymentsAsync(project.ProjectId);
                if (allPlans.Count == 0)
                    continue;

                // The bar starts at the project's timeline start date, or at its creation date
                // when the timeline has no entry for it.
                var startDate = timelineItems.TryGetValue(project.ProjectId, out var timelineStart)
                    ? timelineStart
                    : project.CreatedAt.Date;

                // The fact history starts at whichever is earlier, the project start or the first
                // plan date, so facts that come before the start are still fetched, up to today.
                var minPlanDate = allPlans.Min(p => p.PlannedDate.Date);
                var historyFrom = DateTime.SpecifyKind(
                    minPlanDate < startDate ? minPlanDate : startDate,
                    DateTimeKind.Utc);
                var planFact = await _financeService.GetPlanFactAsync(project.ProjectId, historyFrom, today);
                // Plans that receive no allocation result are skipped in the loop below.
                var allocations = PlanFactPaymentAllocator.Allocate(allPlans, planFact.Items, today)
                    .ToDictionary(a => a.PaymentId);

                var plansOrdered = allPlans.OrderBy(p => p.PlannedDate).ToList();
                foreach (var plan in plansOrdered)
                {
                    if (!allocations.TryGetValue(plan.Id, out var allocation))
                        continue;

                    var plannedDateUtc = DateTime.SpecifyKind(plan.PlannedDate.Date, DateTimeKind.Utc);
                    // Only the planned date is tested against the window. A bar may still start
                    // before displayMin, and its start is clamped later.
                    if (plannedDateUtc < displayMin || plannedDateUtc > displayMax)
                        continue;

                    var normalizedStart = startDate;
                    // A plan dated before the project start collapses to the start date, so a
                    // bar's span is never negative.
                    var normalizedEnd = plannedDateUtc < normalizedStart ? normalizedStart : plannedDateUtc;
                    var geometry = ComputeBarGeometry(displayMin, normalizedStart, normalizedEnd, allocation, out var overdueTailWidth);

                    // The start is clamped to displayMin, the same clamp ComputeBarGeometry uses
                    // for barStart, so both methods count cells from the same day.
                    var laneIndex = AssignLane(laneEnds, normalizedStart < displayMin ? displayMin : normalizedStart, geometry.VisualEndDate, geometry.VisualWidthPx, DaysPerCell);
                    if (laneIndex > maxLaneIndex)
                        maxLaneIndex = laneIndex;

                    var top = laneIndex * RowHeight;
                    // A bar with a non-blank note is drawn taller.
                    var barHeight = !string.IsNullOrWhiteSpace(allocation.Note)
                        ? BarHeightWithComment
                        : BarHeightCompact;
                    // ShowPartialAmounts uses the same 0.01 tolerance as BuildProgressAmountLabel.
                    // It is true only when something has been paid and the payment is more than
                    // 0.01 short of the plan.
                    Bars.Add(new PlanFactBarModel
                    {
                        PaymentId = plan.Id,
                        ProjectId = project.ProjectId,
                        ProjectName = project.ProjectName,
                        StatusName = allocation.StatusName,
                        Comment = allocation.Note,
                        StartDateLabel = normalizedStart.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU")),
                        PlannedDateLabel = plannedDateUtc.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU")),
                        ProgressAmountLabel = BuildProgressAmountLabel(allocation.PlannedAmount, allocation.PaidAmount),
                        ShowPartialAmounts = allocation.PaidAmount > 0m && allocation.PaidAmount + 0.01m < allocation.PlannedAmount,
                        PlannedAmount = allocation.PlannedAmount,
                        PaidAmount = allocation.PaidAmount,
                        PaidRatio = allocation.PaidRatio,
                        IsOverdue = allocation.IsOverdue,
                        Left = geometry.Left,
                        Width = geometry.Width,
                        Top = top,
                        Height = barHeight,
                        UiTailWidth = geometry.UiTailWidth,
                        ContentWidth = geometry.ContentWidth,
                        OverdueTailWidth = overdueTailWidth,
                        BarStartDate = normalizedStart,
                        BarEndDate = normalizedEnd,
                        LastFactDate = allocation.LastFactDate
                    });
                    barCount++;
                }
            }

            // The height is lanes × 84 plus 24 px of padding, with 96 as the minimum. For example,
            // three lanes give 276 px.
            CanvasHeight = Math.Max(MinBarWidthPx, (maxLaneIndex + 1) * RowHeight + 24);
            BuildLaneLines(maxLaneIndex + 1);
            // Called after the lane lines exist, so it can widen them along with the grid.
            EnsureTimelineWidthCoversBars(displayMin, cellCount);

            if (barCount == 0)
                EmptyHint = "Нет плановых платежей в выбранном периоде. Добавьте плановый платёж для проекта с привязанным договором 1С.";
        }
        catch (Exception ex)
        {
            // Any failure, including a failing service call, ends the pass with this hint. Items
            // added before the failure stay in the collections.
            _logger.LogError(ex, "Ошибка загрузки таймлайна план-факт");
            EmptyHint = "Ошибка загрузки данных. Подробности в логе клиента.";
        }
        finally
        {
            // The pending flag is cleared before the follow-up pass starts, so any number of calls
            // made during a pass lead to exactly one more pass.
            IsLoading = false;
            if (_reloadPending)
            {
                _reloadPending = false;
                _ = LoadAsync();
            }
        }
    }

    private async Task OpenAddPaymentDialogAsync()
    {
        // The factory gives a fresh dialog view model for each opening. The timeline reloads once
        // the dialog closes, whatever the dialog's outcome.
        var vm = _plannedPaymentsDialogFactory();
        await vm.BeginCreateAsync();
        await DialogHost.Show(vm, "RootDialog");
        await LoadAsync();
    }

    private async Task OpenEditPaymentDialogFromBarAsync(PlanFactBarModel? bar)
    {
        // A null bar, for example from an empty command parameter, does nothing.
        if (bar is null)
            return;

        await OpenEditPaymentDialogAsync(new PlanFactPaymentEditParameter(bar.ProjectId, bar.PaymentId));
    }

    private async Task OpenEditPaymentDialogAsync(PlanFactPaymentEditParameter parameter)
    {
        var projects = await _financeService.GetProjectsSummaryAsync();
        // The project name comes from a freshly fetched summary list. If the project is not found,
        // the id's text is used instead.
        var projectName = projects.FirstOrDefault(p => p.ProjectId == parameter.ProjectId)?.ProjectName
            ?? parameter.ProjectId.ToString();
        var vm = _plannedPaymentsDialogFactory();
        await vm.BeginEditAsync(parameter.ProjectId, projectName, parameter.PaymentId);
        await DialogHost.Show(vm, "RootDialog");
        await LoadAsync();
    }

    /// <summary>
    /// Width is the natural bar width without tails. VisualEndDate and VisualWidthPx give the full
    /// extent, tails included, that is used for lane packing.
    /// </summary>
    private sealed record BarGeometry(
        double Left,
        double Width,
        double UiTailWidth,
        double ContentWidth,
        DateTime VisualEndDate,
        double VisualWidthPx);

    /// <summary>
    /// Worked example at weekly zoom: a bar starting 10 days after minDate and spanning 20 days
    /// gives startCell 1 (Left 36), spanCells 3 (natural width 108 px). Since 108 &lt; 120, the
    /// tail is min(260, 432) = 260, for a total of 368 px. Then endCell is ceil(368 / 36) = 11, so
    /// the end date is barStart plus 76 days, and the content width is min(368, 400) = 368.
    /// </summary>
    private BarGeometry ComputeBarGeometry(
        DateTime minDate,
        DateTime normalizedStart,
        DateTime normalizedEnd,
        PlanFactAllocationResult allocation,
        out double overdueTailWidth)
    {
        overdueTailWidth = 0d;

        var barStart = normalizedStart < minDate ? minDate : normalizedStart;
        var offsetDays = (barStart - minDate).Days;
        var spanDays = Math.Max(1, (normalizedEnd - barStart).Days + 1);

        var startCell = (int)Math.Floor(offsetDays / (double)DaysPerCell);
        var spanCells = Math.Max(1, (int)Math.Ceiling(spanDays / (double)DaysPerCell));

        var naturalWidth = Math.Max(spanCells * CellWidth, MinBarWidthPx);

        var uiTail = naturalWidth < TailTriggerWidthPx
            ? Math.Min(TailMaxWidthPx, naturalWidth * TailExpansionFactor)
            : 0d;

        double totalWidth;

        // The overdue tail appears only when the allocation flags it and the last fact falls after
        // the plan end. It covers the days from the plan end to the fact date inclusive, rounded
        // up to whole cells.
        if (allocation.HasOverdueTail && allocation.LastFactDate is not null)
        {
            var planEnd = normalizedEnd;
            var factEnd = allocation.LastFactDate.Value.Date;
            if (factEnd > planEnd)
            {
                var overdueDays = (factEnd - planEnd).Days + 1;
                var overdueCells = Math.Max(1, (int)Math.Ceiling(overdueDays / (double)DaysPerCell));
                overdueTailWidth = overdueCells * CellWidth;
            }
        }

        totalWidth = naturalWidth + uiTail + overdueTailWidth;

        // The visual end date converts the total pixel width, tails included, back into whole
        // cells counted from barStart. It is never earlier than the plan end or the last
        // overdue fact.
        var endCell = (int)Math.Ceiling(totalWidth / CellWidth);
        var endDays = Math.Max(1, endCell * DaysPerCell);
        var endDate = barStart.AddDays(endDays - 1);
        if (endDate < normalizedEnd)
            endDate = normalizedEnd;

        if (allocation.HasOverdueTail && allocation.LastFactDate is not null)
        {
            var factDate = allocation.LastFactDate.Value.Date;
            if (factDate > endDate)
                endDate = factDate;
        }

        // The content panel covers the natural width plus the UI tail, but not the overdue tail,
        // and never exceeds 400 px.
        var contentWidth = Math.Min(naturalWidth + uiTail, MaxContentPanelWidthPx);

        // Left comes from a whole cell index, so bar starts always snap to the grid.
        return new BarGeometry(
            Left: startCell * CellWidth,
            Width: naturalWidth,
            UiTailWidth: uiTail,
            ContentWidth: contentWidth,
            VisualEndDate: endDate,
            VisualWidthPx: totalWidth);
    }

    /// <summary>
    /// Uses a first fit: the bar goes in the first lane whose recorded end is earlier than its
    /// start, or in a new lane if none is free. The recorded end is cut to the cell-aligned end
    /// implied by the pixel width, so a VisualEndDate pushed later by the plan end or the last fact
    /// does not hold the lane longer than the drawn extent.
    /// </summary>
    private static int AssignLane(
        List<DateTime> laneEnds,
        DateTime normalizedStart,
        DateTime visualEnd,
        double visualWidthPx,
        int daysPerCell)
    {
        var widthCells = (int)Math.Ceiling(visualWidthPx / CellWidth);
        var widthDays = Math.Max(1, widthCells * daysPerCell);
        var cellAlignedEnd = normalizedStart.AddDays(widthDays - 1);
        if (cellAlignedEnd < visualEnd)
            visualEnd = cellAlignedEnd;

        var laneIndex = 0;
        for (; laneIndex < laneEnds.Count; laneIndex++)
        {
            // The test is strict, so a bar that starts on the same day a lane ends moves to a
            // later lane.
            if (normalizedStart > laneEnds[laneIndex])
                break;
        }

        if (laneIndex == laneEnds.Count)
            laneEnds.Add(visualEnd);
        else
            laneEnds[laneIndex] = visualEnd;

        return laneIndex;
    }

    /// <summary>
    /// Widens the grid when bars with tails reach past the last cell. It appends the missing day
    /// headers, rebuilds the month headers and stretches the lane lines to the new width.
    /// </summary>
    private void EnsureTimelineWidthCoversBars(DateTime minDate, int cellCount)
    {
        if (Bars.Count == 0)
            return;

        var barMaxRight = Bars.Max(b => b.Left + b.VisualWidth);
        // The rightmost pixel edge over all bars, rounded up to whole cells, decides how many
        // cells are needed.
        var requiredCells = (int)Math.Ceiling(barMaxRight / CellWidth);
        if (requiredCells <= cellCount)
            return;

        var extraCells = requiredCells - cellCount;
        for (var i = 0; i < extraCells; i++)
        {
            // Extra cells continue the same stepping from minDate that BuildDayHeaders used.
            var extraDayStart = minDate.AddDays((cellCount + i) * DaysPerCell);
            DayHeaders.Add(new PlanFactDayHeaderModel
            {
                Label = BuildCellLabel(extraDayStart, DaysPerCell),
                IsWeekend = extraDayStart.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday
            });
        }

        TimelineWidth = requiredCells * CellWidth;
        // The month headers are rebuilt from scratch because the last month group may have grown.
        MonthHeaders.Clear();
        BuildMonthHeadersFromCells(minDate, requiredCells);

        for (var i = 0; i < LaneLines.Count; i++)
        {
            var line = LaneLines[i];
            // Replacing an item by index raises a replace notification, so bound views pick up the
            // new width.
            LaneLines[i] = new PlanFactLaneLineModel
            {
                Top = line.Top,
                Width = TimelineWidth
            };
        }
    }

    /// <summary>
    /// Groups consecutive cells by the month of each cell's first day, and sizes every header to
    /// its cells. At weekly zoom, a cell starting on the 29th counts for that month even though
    /// most of its days fall in the next month. At 30-day cells, a month in which no cell starts
    /// gets no header.
    /// </summary>
    private void BuildMonthHeadersFromCells(DateTime minDate, int cellCount)
    {
        if (cellCount <= 0)
            return;

        var cellIndex = 0;
        while (cellIndex < cellCount)
        {
            var firstDayOfMonth = minDate.AddDays(cellIndex * DaysPerCell);
            var month = (firstDayOfMonth.Year, firstDayOfMonth.Month);
            var start = cellIndex;

            while (cellIndex < cellCount)
            {
                var currentDay = minDate.AddDays(cellIndex * DaysPerCell);
                if (currentDay.Year != month.Year || currentDay.Month != month.Month)
                    break;

                cellIndex++;
            }

            var cellsInMonth = cellIndex - start;
            MonthHeaders.Add(new PlanFactMonthHeaderModel
            {
                Title = FormatMonthHeaderTitle(firstDayOfMonth, DaysPerCell),
                Width = cellsInMonth * CellWidth
            });
        }
    }

    /// <summary>
    /// Monthly zoom uses the abbreviated month name with its trailing dot removed and the first
    /// letter in upper case. Other zooms use the full month name in title case.
    /// </summary>
    private static string FormatMonthHeaderTitle(DateTime date, int daysPerCell)
    {
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        if (daysPerCell >= 30)
        {
            var shortMonth = date.ToString("MMM", culture).Trim().TrimEnd('.');
            return char.ToUpperInvariant(shortMonth[0]) + (shortMonth.Length > 1 ? shortMonth[1..] : "");
        }

        return culture.TextInfo.ToTitleCase(date.ToString("MMMM", culture));
    }

    /// <summary>
    /// Adds one header per cell, labelled by the cell's first day. The weekend flag also looks only
    /// at that first day.
    /// </summary>
    private void BuildDayHeaders(DateTime minDate, int cellCount)
    {
        for (var cell = 0; cell < cellCount; cell++)
        {
            var day = minDate.AddDays(cell * DaysPerCell);
            DayHeaders.Add(new PlanFactDayHeaderModel
            {
                Label = BuildCellLabel(day, DaysPerCell),
                IsWeekend = day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday
            });
        }
    }

    /// <summary>
    /// Separators go between lanes only, so n lanes get n − 1 lines and a single lane gets none.
    /// </summary>
    private void BuildLaneLines(int laneCount)
    {
        for (var lane = 1; lane < laneCount; lane++)
        {
            LaneLines.Add(new PlanFactLaneLineModel
            {
                Top = lane * RowHeight,
                Width = TimelineWidth
            });
        }
    }

    /// <summary>
    /// Returns the planned amount alone when nothing is paid or the payment is within 0.01 of the
    /// plan. Otherwise it returns "planned / paid". For example, 150000 planned and 60000 paid give
    /// "150 000 ₽ / 60 000 ₽" with ru-RU grouping, with both amounts rounded to whole units.
    /// </summary>
    private static string BuildProgressAmountLabel(decimal planned, decimal paid)
    {
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        var plannedText = string.Format(culture, "{0:N0} ₽", planned);
        if (paid <= 0m)
            return plannedText;

        if (paid + 0.01m >= planned)
            return plannedText;

        var paidText = string.Format(culture, "{0:N0} ₽", paid);
        return $"{plannedText} / {paidText}";
    }

    /// <summary>
    /// Daily zoom gives a capitalised two-letter weekday and the day number. Monthly zoom gives the
    /// capitalised abbreviated month and a two-digit year. Other zooms give the day and month.
    /// </summary>
    private static string BuildCellLabel(DateTime date, int daysPerCell)
    {
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        if (daysPerCell <= 1)
        {
            var dow = date.ToString("ddd", culture).Trim().TrimEnd('.');
            var dowShort = dow.Length >= 2 ? dow.Substring(0, 2) : dow;
            dowShort = char.ToUpperInvariant(dowShort[0]) + (dowShort.Length > 1 ? dowShort[1..] : "");
            return $"{dowShort}, {date:dd}";
        }

        if (daysPerCell <= 3)
            return $"{date:dd}";

        if (daysPerCell >= 30)
        {
            var monthShort = date.ToString("MMM", culture).Trim().TrimEnd('.');
            monthShort = char.ToUpperInvariant(monthShort[0]) + (monthShort.Length > 1 ? monthShort[1..] : "");
            return $"{monthShort} {date:yy}";
        }

        return $"{date:dd.MM}";
    }
}
