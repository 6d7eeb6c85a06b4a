/*
 * Reference lists for task statuses, priorities and users. forceRefresh asks for fresh data rather
 * than cached data, and activeOnly limits users to active ones.
 */
using BrameLor.Application.Tasks.Common;
using BrameLor.Application.Users.Common;

namespace BrameLor.Wpf.Services;

public interface ILookupService
{
    Task<IEnumerable<TaskStatusDto>> GetTaskStatusesAsync(bool forceRefresh = false);
    Task<IEnumerable<PriorityDto>> GetPrioritiesAsync(bool forceRefresh = false);
    Task<IEnumerable<UserDto>> GetUsersAsync(bool forceRefresh = false, bool activeOnly = false);
}
