using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Writes AuditLogs rows. Entity ids that are not Guids (role and user ids) are kept at the front
/// of Details, as EntityId only holds a Guid.
/// </summary>
public class AuditLogService : IAuditLogService
{
    private readonly IApplicationDbContext _context;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public AuditLogService(IApplicationDbContext context, IHttpContextAccessor httpContextAccessor)
    {
        _context = context;
        _httpContextAccessor = httpContextAccessor;
    }

    public async Task LogAsync(long userId, string action, string entityType, string? entityId = null, string? details = null, string? ipAddress = null, CancellationToken cancellationToken = default)
    {
        Guid? guid = Guid.TryParse(entityId, out var parsed) ? parsed : null;
        if (guid == null && !string.IsNullOrEmpty(entityId))
            details = string.IsNullOrEmpty(details) ? $"id={entityId}" : $"id={entityId}; {details}";

        _context.AuditLogs.Add(new AuditLog
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            Action = action,
            EntityType = entityType,
            EntityId = guid,
            Details = details,
            IpAddress = ipAddress ?? _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString(),
            Timestamp = DateTime.UtcNow
        });
        await _context.SaveChangesAsync(cancellationToken);
    }
}
