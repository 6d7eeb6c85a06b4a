namespace BrameLor.Application.Projects.Common;

/// <summary>
/// Модель участника проекта, возвращаемая фронту.
/// </summary>
public record ProjectMemberDto(
    long UserId,
    string FullName,
    string Role,
    int RoleId,
    string RoleName,
    string Email);
