/*
 * Passes project add, update and delete notices to subscribers through events; each Notify method
 * raises its event on the caller's thread and does nothing when no handler is attached.
 */
using BrameLor.Domain;

namespace BrameLor.Wpf.Services;

public class ProjectUpdateNotifier : IProjectUpdateNotifier
{
    public event Action<ProjectModel>? ProjectAdded;
    public event Action<Guid>? ProjectDeleted;
    public event Action<ProjectModel>? ProjectUpdated;

    public void NotifyProjectAdded(ProjectModel project)
    {  
        ProjectAdded?.Invoke(project);
    }

    public void NotifyProjectDeleted(Guid projectId)
    {
        ProjectDeleted?.Invoke(projectId);
    }

    public void NotifyProjectUpdated(ProjectModel project)
    {
        ProjectUpdated?.Invoke(project);
    }
}
