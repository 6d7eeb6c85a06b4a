namespace BrameLor.Application.Admin.Common;

/// <summary>
/// DTO группы пользователей.
/// </summary>
public record UserGroupDto(
    Guid Id,
    string Name,
    string Description,
    int MemberCount,
    int ProjectCount,
    int TaskCount,
    DateTime CreatedAt,
    DateTime? UpdatedAt);
