/*
 * Project membership operations. Members are keyed by project Guid plus a numeric user id. Adding
 * a member and updating a role both pass a role name and a numeric role id, and roles are listed
 * per project.
 */
using BrameLor.Wpf.Models;

namespace BrameLor.Wpf.Services;

public interface IProjectMemberService
{
    Task<IReadOnlyCollection<ProjectMemberModel>> GetMembersAsync(Guid projectId);
    Task<bool> AddMemberAsync(Guid projectId, long userId, string role, int roleId);
    Task<bool> RemoveMemberAsync(Guid projectId, long userId);
    Task<bool> UpdateMemberRoleAsync(Guid projectId, long userId, string newRole, int roleId);
    Task<IReadOnlyCollection<RoleModel>> GetAvailableRolesAsync(Guid projectId);
}
