namespace BrameLor.Application.Common.Interfaces;

/// <summary>
/// Service for checking user access to tasks.
/// </summary>
public interface ITaskAuthorizationService
{
    /// <summary>
    /// Checks if user has access to the task (through project membership).
    /// </summary>
    Task<bool> HasAccessToTaskAsync(long userId, Guid taskId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if user has specific permission for task's project.
    /// </summary>
    Task<bool> HasPermissionForTaskAsync(long userId, Guid taskId, string permissionName, CancellationToken cancellationToken = default);
}
