namespace BrameLor.Application.Admin.Common;

/// <summary>
/// DTO группы пользователей с участниками, проектами и задачами.
/// </summary>
public record UserGroupWithMembersDto(
    Guid Id,
    string Name,
    string? Description,
    DateTime CreatedAt,
    DateTime? UpdatedAt,
    List<GroupMemberDto> Members,
    List<string> ProjectAccess,
    List<string> TaskAssignments);
