/*
 * Returns one scheduled report as a DTO, for signed-in users who hold an allowed role. It first
 * checks the user id and roles from the current user service, then loads the report and its
 * template through EF Core, and finally maps the entity to the DTO. A missing user, a missing role
 * or an unknown id ends the request with an exception, never with a null result.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Reports.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Reports.Queries.GetScheduledReportById;

/// <summary>
/// Обработчик запроса получения запланированного отчета по ID
/// </summary>
public class GetScheduledReportByIdQueryHandler : IRequestHandler<GetScheduledReportByIdQuery, ScheduledReportDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetScheduledReportByIdQueryHandler> _logger;

    public GetScheduledReportByIdQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetScheduledReportByIdQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<ScheduledReportDto> Handle(
        GetScheduledReportByIdQuery request, 
        CancellationToken cancellationToken)
    {
        // A null user id stops the request before anything is logged or queried; after this point
        // the id is used only in the warning log.
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation(
            "Получение запланированного отчета {ScheduledReportId}", 
            request.Id);

        // Null roles become an empty array, so Any below returns false and the user is refused
        // instead of causing a null reference.
        var currentUserRoles = _currentUserService.UserRoles ?? Array.Empty<string>();

        // Either role name is enough, matched ignoring case, so "manager" and "MANAGER" both pass.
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

        // Include loads the related template in the same query so its name is available when
        // mapping.
        var scheduledReport = await _context.ScheduledReports
            .Include(sr => sr.ReportTemplate)
            .FirstOrDefaultAsync(sr => sr.Id == request.Id, cancellationToken);

        if (scheduledReport == null)
        {
            _logger.LogWarning(
                "Запланированный отчет {ScheduledReportId} не найден", 
                request.Id);
            throw new NotFoundException(nameof(Domain.Entities.ScheduledReport), request.Id);
        }

        // A report with no loaded template still maps, with "Unknown" as its template name.
        return new ScheduledReportDto
        {
            Id = scheduledReport.Id,
            ReportTemplateId = scheduledReport.ReportTemplateId,
            ReportTemplateName = scheduledReport.ReportTemplate?.Name ?? "Unknown",
            ScheduleCron = scheduledReport.ScheduleCron,
            Recipients = scheduledReport.Recipients,
            IsActive = scheduledReport.IsActive,
            CreatedAt = scheduledReport.CreatedAt,
            LastGeneratedAt = scheduledReport.LastGeneratedAt
        };
    }
}
