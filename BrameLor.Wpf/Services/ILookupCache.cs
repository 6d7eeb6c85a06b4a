using BrameLor.Application.Tasks.Common;
using BrameLor.Application.Users.Common;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Enhanced lookup data cache with TTL support.
/// Caches Statuses, Priorities, Users with automatic expiration.
/// </summary>
public interface ILookupCache
{
    /// <summary>
    /// The loader runs only on a cache miss, on expiry or when forceRefresh is true; Invalidate
    /// drops all three lists at once.
    /// </summary>
    Task<IReadOnlyList<UserDto>> GetUsersAsync(Func<Task<IReadOnlyList<UserDto>>> loader, bool forceRefresh = false);
    Task<IReadOnlyList<TaskStatusDto>> GetTaskStatusesAsync(Func<Task<IReadOnlyList<TaskStatusDto>>> loader, bool forceRefresh = false);
    Task<IReadOnlyList<PriorityDto>> GetPrioritiesAsync(Func<Task<IReadOnlyList<PriorityDto>>> loader, bool forceRefresh = false);
    void Invalidate();
}
