/*
 * Defines init-only data for a plan/fact Gantt chart: planned-payment bars with their placement
 * and amounts, month and day headers, and lane lines. The bar model also derives labels, flags and
 * combined widths from its stored values instead of storing them separately.
 */
namespace BrameLor.Wpf.ViewModels.Reports;

/// <summary>
/// Полоска плана на диаграмме: один плановый платёж.
/// </summary>
public sealed class PlanFactBarModel
{
    public Guid PaymentId { get; init; }
    public Guid ProjectId { get; init; }
    public string ProjectName { get; init; } = string.Empty;
    public string StatusName { get; init; } = string.Empty;
    public decimal PlannedAmount { get; init; }
    public decimal PaidAmount { get; init; }
    public double PaidRatio { get; init; }
    public string PaidStatusLabel => "Оплачен";
    /// <summary>
    /// The label for the unpaid part depends only on IsOverdue, while the paid label is fixed.
    /// </summary>
    public string UnpaidStatusLabel => IsOverdue ? "Просрочен" : "Ожидается";
    public bool IsOverdue { get; init; }
    public bool ShowPartialAmounts { get; init; }
    public double Left { get; init; }
    public double Width { get; init; }
    public double Top { get; init; }
    public double Height { get; init; }
    public double UiTailWidth { get; init; }
    /// <summary>
    /// Each Has flag is true only for a strictly positive width, so a tail of zero or less is
    /// treated as absent.
    /// </summary>
    public bool HasUiTail => UiTailWidth > 0;
    public double ContentWidth { get; init; }
    /// <summary>
    /// Layout width adds only the UI tail, whereas the visual width below also adds the overdue
    /// tail. For example, Width 40, UiTailWidth 10 and OverdueTailWidth 15 give a layout width of
    /// 50 and a visual width of 65.
    /// </summary>
    public double LayoutWidth => Width + UiTailWidth;
    public double OverdueTailWidth { get; init; }
    public bool HasOverdueTail => OverdueTailWidth > 0;
    public double VisualWidth => Width + UiTailWidth + OverdueTailWidth;
    public DateTime BarStartDate { get; init; }
    public DateTime BarEndDate { get; init; }
    /// <summary>
    /// With no start label only the planned date is shown; otherwise the label reads "start —
    /// planned".
    /// </summary>
    public string DateRangeLabel =>
        string.IsNullOrEmpty(StartDateLabel)
            ? PlannedDateLabel
            : $"{StartDateLabel} — {PlannedDateLabel}";
    public string StartDateLabel { get; init; } = string.Empty;
    public string PlannedDateLabel { get; init; } = string.Empty;
    public string ProgressAmountLabel { get; init; } = string.Empty;
    public DateTime? LastFactDate { get; init; }
    public string? Comment { get; init; }
    /// <summary>
    /// A comment made only of whitespace counts as no comment.
    /// </summary>
    public bool HasComment => !string.IsNullOrWhiteSpace(Comment);
}

/// <summary>
/// Заголовок месяца на таймлайне.
/// </summary>
public sealed class PlanFactMonthHeaderModel
{
    public string Title { get; init; } = string.Empty;
    public double Width { get; init; }
}

public sealed class PlanFactDayHeaderModel
{
    public string Label { get; init; } = string.Empty;
    public bool IsWeekend { get; init; }
}

public sealed class PlanFactLaneLineModel
{
    public double Top { get; init; }
    public double Width { get; init; }
}
