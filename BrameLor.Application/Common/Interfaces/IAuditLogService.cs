/*
 * Records an action by a user against an entity type, with an optional entity ID, details and IP
 * address.
 */
namespace BrameLor.Application.Common.Interfaces;

public interface IAuditLogService
{
    Task LogAsync(long userId, string action, string entityType, string? entityId = null, string? details = null, string? ipAddress = null, CancellationToken cancellationToken = default);
}
