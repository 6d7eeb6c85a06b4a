/*
 * Broadcasts project changes within the client. Each of the three Notify methods pairs with the
 * event of the same name. Added and updated carry the ProjectModel; deleted carries only the id.
 */
using System;
using BrameLor.Wpf.Models;

namespace BrameLor.Wpf.Services;

public interface IProjectUpdateNotifier
{
    event Action<ProjectModel>? ProjectAdded;
    event Action<Guid>? ProjectDeleted;
    event Action<ProjectModel>? ProjectUpdated;
    
    void NotifyProjectAdded(ProjectModel project);
    void NotifyProjectDeleted(Guid projectId);
    void NotifyProjectUpdated(ProjectModel project);
}
