/*
 * Immutable records that carry project summary data: task counts by state, daily activity counts,
 * daily hours and total time spent, and each project's date range with a state string.
 */
namespace BrameLor.Wpf.Services;

public record TaskSummaryModel(
    int Upcoming, 
    int InProgress, 
    int Completed, 
    int Total);

public record TaskActivityModel(DateTime Date, int ActivityCount);

public record ProjectDailyTimeModel(DateTime Date, double Hours);

public record ProjectTimeSummaryModel(
    TimeSpan TotalTimeSpent,
    List<ProjectDailyTimeModel> DailyTime);

/// <summary>
/// TimeSummary defaults to null, so a summary can be built from task data alone.
/// </summary>
public record ProjectSummaryModel(
    TaskSummaryModel TaskSummary,
    List<TaskActivityModel> TaskActivity,
    ProjectTimeSummaryModel? TimeSummary = null);

public sealed record ProjectTimelineItemModel(
    Guid ProjectId,
    string ProjectName,
    DateTime StartDate,
    DateTime EndDate,
    string State);
