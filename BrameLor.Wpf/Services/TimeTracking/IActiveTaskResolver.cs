namespace BrameLor.Wpf.Services.TimeTracking;

/// <summary>
/// Whether a task still counts as active for the user (time is credited only to active tasks).
/// </summary>
public interface IActiveTaskResolver
{
    Task<bool> IsTaskActiveAsync(Guid taskId);
}
