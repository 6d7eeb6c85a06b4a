/*
 * Data for the main dashboard: its layout model and overall project statistics. It also returns
 * recent projects, task list entries and activity stream items, each limited by a count argument.
 */
using BrameLor.Application.Dashboard.Common;
using BrameLor.Application.Projects.Common;

namespace BrameLor.Wpf.Services;

public interface IMainDashboardService
{
    Task<MainDashboardLayoutModel> GetLayoutAsync();
    Task<IEnumerable<ProjectDto>> GetRecentProjectsAsync(int count);
    Task<IEnumerable<TaskListItemDto>> GetTaskListAsync(int count);
    Task<IEnumerable<ActivityStreamItemDto>> GetActivityStreamAsync(int count);
    Task<ProjectsStatisticsDto> GetProjectsStatisticsAsync();
}
