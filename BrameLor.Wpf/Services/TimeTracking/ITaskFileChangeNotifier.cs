namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Tells the client at once of a file this user attached to or detached from a task.
/// </summary>
public interface ITaskFileChangeNotifier
{
    void NotifyLocalAttach(Guid taskId, Guid projectId, Guid fileId, string fileName, string? taskTitle);
    void NotifyLocalDetach(Guid taskId, Guid projectId, Guid fileId, string fileName, string? taskTitle);
}
