namespace BrameLor.Wpf.Helpers;

/// <summary>Категория плитки сводки по задачам проекта (один порядок совпадает с вкладкой «Обзор»).</summary>
public enum ProjectTaskSummaryCategory
{
    /// <summary>
    /// Explicit values fix the tile order; it must match the order shown on the overview tab.
    /// </summary>
    Upcoming = 0,
    InProgress = 1,
    Total = 2,
    Completed = 3
}
