namespace BrameLor.Application.Admin.Common;

/// <summary>
/// Участник группы пользователей.
/// </summary>
public record GroupMemberDto(long UserId, string FullName, string Email, DateTime AddedAt);
