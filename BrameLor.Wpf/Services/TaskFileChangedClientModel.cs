using BrameLor.Application.Tasks.Common;

namespace BrameLor.Wpf.Services;

/// <summary>
/// A file attached to or detached from a task, pushed by the server or raised locally.
/// </summary>
public sealed class TaskFileChangedClientModel : TaskFileChangedNotificationDto
{
    public bool IsAttached => ChangeType == ChangeTypeAttached;
    public bool IsDetached => ChangeType == ChangeTypeDetached;
}
