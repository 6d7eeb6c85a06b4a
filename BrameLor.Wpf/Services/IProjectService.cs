/*
 * Project operations. Lookups and create return nullable models, while delete and update return
 * bool. The timeline covers all projects rather than a single id.
 */
using BrameLor.Wpf.Models;

namespace BrameLor.Wpf.Services;

public interface IProjectService
{
    Task<IEnumerable<ProjectModel>> GetProjectsAsync();
    Task<ProjectModel?> GetProjectByIdAsync(Guid projectId);
    Task<ProjectModel?> CreateProjectAsync(CreateProjectRequest request);
    Task<bool> DeleteProjectAsync(Guid projectId);
    Task<bool> UpdateProjectAsync(Guid projectId, UpdateProjectRequest request);
    Task<ProjectSummaryModel?> GetProjectSummaryAsync(Guid projectId);
    Task<IReadOnlyCollection<ProjectTimelineItemModel>> GetProjectsTimelineAsync();
}
