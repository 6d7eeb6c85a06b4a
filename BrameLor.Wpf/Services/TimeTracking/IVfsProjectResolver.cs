namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Finds the project a drive path belongs to.
/// </summary>
public interface IVfsProjectResolver
{
    Task<Guid?> TryResolveProjectIdFromVirtualPathAsync(string virtualPath);
    Task<Guid?> TryResolveProjectIdFromVirtualPathAsync(string virtualPath, CancellationToken cancellationToken);
}
