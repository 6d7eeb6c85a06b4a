namespace BrameLor.Application.Admin.Common;

/// <summary>DTO для лога аудита</summary>
public record AuditLogDto(
    Guid Id,
    long UserId,
    string UserFullName,
    string Action,
    string EntityType,
    string EntityId,
    string Details,
    string IpAddress,
    DateTime Timestamp
);
