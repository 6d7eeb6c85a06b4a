namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// The tasks the user last opened or worked on, overall and per project.
/// </summary>
public interface IUserTaskActivityTracker
{
    void RecordTaskOpened(Guid taskId, Guid projectId);
    void RecordLastActiveTask(Guid taskId, Guid projectId);
    UserTaskActivitySnapshot? GetLastTask();
    UserTaskActivitySnapshot? GetLastTaskForProject(Guid projectId);
}
