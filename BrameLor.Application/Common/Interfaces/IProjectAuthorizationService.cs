namespace BrameLor.Application.Common.Interfaces;

/// <summary>
/// Service for checking user access to projects.
/// </summary>
public interface IProjectAuthorizationService
{
    /// <summary>
    /// Checks if user has access to the project (is creator or member).
    /// </summary>
    Task<bool> HasAccessToProjectAsync(long userId, Guid projectId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if user has specific permission in the project.
    /// </summary>
    Task<bool> HasPermissionAsync(long userId, Guid projectId, string permissionName, CancellationToken cancellationToken = default);
}
