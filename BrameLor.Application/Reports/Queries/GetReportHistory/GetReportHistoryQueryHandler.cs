/*
 * Returns the calling user's own report history, newest first, as a list of report DTOs. Handle
 * gets the user from ICurrentUserService and starts from that user's reports. It narrows them by
 * each optional filter set on the request, then sorts, caps and projects them in one database
 * query. It logs the filters before the query and the count of results after it.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Reports.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Reports.Queries.GetReportHistory;

/// <summary>
/// Обработчик запроса получения истории отчетов
/// </summary>
public class GetReportHistoryQueryHandler : IRequestHandler<GetReportHistoryQuery, List<ReportDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetReportHistoryQueryHandler> _logger;

    public GetReportHistoryQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetReportHistoryQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<List<ReportDto>> Handle(
        GetReportHistoryQuery request, 
        CancellationToken cancellationToken)
    {
        // If there is no user id, the request stops with UnauthorizedAccessException before any
        // logging or database access.
        var currentUserId = _currentUserService.UserId 
            ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation(
            "Пользователь {UserId} запрашивает историю отчетов (TemplateId: {TemplateId}, From: {From}, To: {To})", 
            currentUserId, 
            request.TemplateId,
            request.FromDate,
            request.ToDate);

        // The owner filter is applied first and on every call, so the optional filters below can
        // only narrow the current user's reports, never widen them.
        var query = _context.Reports
            .Include(r => r.Template)
            .Include(r => r.GeneratedByUser)
            .Where(r => r.GeneratedBy == currentUserId)
            .AsQueryable();

        if (request.TemplateId.HasValue)
        {
            query = query.Where(r => r.TemplateId == request.TemplateId.Value);
        }

        // Both date bounds are inclusive and compare full DateTime values, so a ToDate at midnight
        // leaves out reports generated later that same day.
        if (request.FromDate.HasValue)
        {
            query = query.Where(r => r.GeneratedAt >= request.FromDate.Value);
        }

        if (request.ToDate.HasValue)
        {
            query = query.Where(r => r.GeneratedAt <= request.ToDate.Value);
        }

        // Sorting comes before Take so the cap keeps the newest reports: with the default Limit of
        // 50 and 80 matching reports, the 50 most recent are returned. TemplateName is null when a
        // report has no template.
        var reports = await query
            .OrderByDescending(r => r.GeneratedAt)
            .Take(request.Limit)
            .Select(r => new ReportDto
            {
                Id = r.Id,
                TemplateId = r.TemplateId,
                TemplateName = r.Template != null ? r.Template.Name : null,
                GeneratedBy = r.GeneratedBy,
                GeneratedByName = r.GeneratedByUser.FullName,
                GeneratedAt = r.GeneratedAt,
                Parameters = r.Parameters,
                FilePath = r.FilePath,
                Status = r.Status,
                ErrorMessage = r.ErrorMessage
            })
            .ToListAsync(cancellationToken);

        _logger.LogInformation(
            "Найдено {Count} отчетов в истории пользователя {UserId}", 
            reports.Count, 
            currentUserId);

        return reports;
    }
}
