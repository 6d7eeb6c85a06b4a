namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// The task the user is working on now, if it is still active.
/// </summary>
public interface IActiveTaskResolver
{
    Task<Guid?> ResolveActiveTaskAsync();
    Task<bool> IsTaskActiveAsync(Guid taskId);
}
