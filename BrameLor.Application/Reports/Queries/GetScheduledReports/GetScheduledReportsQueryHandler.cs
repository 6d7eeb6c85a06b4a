/*
 * Lists scheduled reports for callers who hold one of two roles, newest first. Handle first
 * requires a user id, then checks the caller's roles, and only after both pass does it query
 * ScheduledReports. It can keep only active schedules and projects each one with its template
 * name. The list is not narrowed to the caller, so a permitted user sees every scheduled report.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Reports.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Reports.Queries.GetScheduledReports;

/// <summary>
/// Обработчик запроса получения списка запланированных отчетов
/// </summary>
public class GetScheduledReportsQueryHandler : IRequestHandler<GetScheduledReportsQuery, List<ScheduledReportDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetScheduledReportsQueryHandler> _logger;

    public GetScheduledReportsQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetScheduledReportsQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<List<ScheduledReportDto>> Handle(
        GetScheduledReportsQuery request, 
        CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId 
            ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation(
            "Пользователь {UserId} запрашивает список запланированных отчетов", 
            currentUserId);

        // A null role collection is treated as empty, so it fails the role check below instead of
        // causing a null reference.
        var currentUserRoles = _currentUserService.UserRoles ?? Array.Empty<string>();

        // Each role is compared case-insensitively and must match one of the two names exactly;
        // for example "manager" passes while "Managers" does not.
        if (!currentUserRoles.Any(role => 
            role.Equals("Админ", StringComparison.OrdinalIgnoreCase) || 
            role.Equals("Manager", StringComparison.OrdinalIgnoreCase)))
        {
            _logger.LogWarning(
                "Пользователь {UserId} не имеет прав для просмотра запланированных отчетов. Роли: {Roles}",
                currentUserId,
                string.Join(", ", currentUserRoles));
            
            throw new UnauthorizedAccessException("Недостаточно прав для просмотра запланированных отчетов");
        }

        var query = _context.ScheduledReports
            .Include(sr => sr.ReportTemplate)
            .AsQueryable();

        // Only OnlyActive == true filters the list; null or false returns active and inactive
        // schedules alike.
        if (request.OnlyActive == true)
        {
            query = query.Where(sr => sr.IsActive);
        }

        var scheduledReports = await query
            .OrderByDescending(sr => sr.CreatedAt)
            .Select(sr => new ScheduledReportDto
            {
                Id = sr.Id,
                ReportTemplateId = sr.ReportTemplateId,
                ReportTemplateName = sr.ReportTemplate.Name,
                ScheduleCron = sr.ScheduleCron,
                Recipients = sr.Recipients,
                IsActive = sr.IsActive,
                CreatedAt = sr.CreatedAt,
                LastGeneratedAt = sr.LastGeneratedAt
            })
            .ToListAsync(cancellationToken);

        _logger.LogInformation(
            "Найдено {Count} запланированных отчетов", 
            scheduledReports.Count);

        return scheduledReports;
    }
}
