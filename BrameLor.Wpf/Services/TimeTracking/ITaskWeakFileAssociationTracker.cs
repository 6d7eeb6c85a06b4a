namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Remembers which files the user opens while a task is open, to tie later work on them to it.
/// </summary>
public interface ITaskWeakFileAssociationTracker
{
    void BeginInteractionWindow(Guid taskId, Guid projectId);
    void RecordFileActivity(string virtualPath, string fileName, Guid? projectIdHint);
    WeakFileAssociationMatch? TryGetBestMatch(string fileName, string? virtualPath, Guid? projectIdHint);
}
