/*
 * Returns one page of audit log entries, newest first, narrowed by optional filters on user,
 * action, entity type and a time window. Handle builds one no-tracking query and adds a Where
 * clause for each filter that is set. It then counts the filtered rows, orders and pages them, and
 * projects each row to an AuditLogDto carrying the user's full name.
 */
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Admin.Queries;

/// <summary>
/// Обработчик GetAuditLogsQuery: постраничная выборка логов аудита с фильтрами.
/// </summary>
public class GetAuditLogsQueryHandler : IRequestHandler<GetAuditLogsQuery, PagedResult<AuditLogDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetAuditLogsQueryHandler> _logger;

    public GetAuditLogsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetAuditLogsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<PagedResult<AuditLogDto>> Handle(GetAuditLogsQuery request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("📋 Получение логов аудита: Page={Page}, PageSize={PageSize}", request.Page, request.PageSize);

        var query = _context.AuditLogs
            .Include(al => al.User)
            .AsNoTracking()
            .AsQueryable();

        // Each filter that is set adds another Where, so the filters combine with AND. A null or
        // whitespace Action or EntityType means that column is not filtered.
        if (request.UserId.HasValue)
            query = query.Where(al => al.UserId == request.UserId.Value);

        if (!string.IsNullOrWhiteSpace(request.Action))
            query = query.Where(al => al.Action == request.Action);

        if (!string.IsNullOrWhiteSpace(request.EntityType))
            query = query.Where(al => al.EntityType == request.EntityType);

        // Both time bounds are inclusive, so an entry stamped exactly at From or To is returned.
        if (request.From.HasValue)
            query = query.Where(al => al.Timestamp >= request.From.Value);

        if (request.To.HasValue)
            query = query.Where(al => al.Timestamp <= request.To.Value);

        // The count runs on the filtered query before Skip and Take, so it is the total across all
        // pages. Page is 1-based: Page=3 with PageSize=20 skips 40 rows.
        var totalCount = await query.CountAsync(cancellationToken);
        var skip = (request.Page - 1) * request.PageSize;

        // In the projection, a null EntityType or IpAddress becomes an empty string, and EntityId
        // becomes its text form or null.
        var items = await query
            .OrderByDescending(al => al.Timestamp)
            .Skip(skip)
            .Take(request.PageSize)
            .Select(al => new AuditLogDto(
                al.Id,
                al.UserId,
                al.User.FullName,
                al.Action,
                al.EntityType ?? "",
                al.EntityId.HasValue ? al.EntityId.Value.ToString() : null,
                al.Details,
                al.IpAddress ?? "",
                al.Timestamp))
            .ToListAsync(cancellationToken);

        _logger.LogInformation("✅ Получено {Count} из {TotalCount} логов аудита", items.Count, totalCount);

        return new PagedResult<AuditLogDto>(items, totalCount, request.Page, request.PageSize);
    }
}
