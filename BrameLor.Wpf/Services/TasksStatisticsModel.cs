/*
 * Positional record with three task counts and a list of daily counts.
 */
namespace BrameLor.Wpf.Services;

public record TasksStatisticsModel(int TotalTasks, int OnGoingTasks, int UnfinishedTasks, List<int> DailyTaskCounts);
