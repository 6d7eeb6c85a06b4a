/*
 * Creates a scheduled report for an existing template and returns it as a ScheduledReportDto.
 * Handle runs its checks in a fixed order: it needs a user id, then an admin or manager role, then
 * a template with the given id. Only after all three pass does it insert the entity, save it, and
 * read the row back with the template's name joined in. Any failed check throws before anything is
 * added to the context, so a refused or invalid request leaves no row behind.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Reports.Common;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Reports.Commands.CreateScheduledReport;

public class CreateScheduledReportCommandHandler : IRequestHandler<CreateScheduledReportCommand, ScheduledReportDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CreateScheduledReportCommandHandler> _logger;

    public CreateScheduledReportCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<CreateScheduledReportCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<ScheduledReportDto> Handle(CreateScheduledReportCommand request, CancellationToken cancellationToken)
    {
        // A missing user id throws here, before roles are read.
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation("Пользователь {UserId} создает запланированный отчет для шаблона {TemplateId}", 
            currentUserId, request.ReportTemplateId);

        // Проверяем права доступа - только ответственные и администраторы могут создавать
        var userRoles = _currentUserService.UserRoles ?? Array.Empty<string>();
        // Roles match by ordinal comparison with case ignored, so "manager" or "MANAGER" also
        // pass. A null role list is treated as empty and therefore fails. One matching role among
        // many is enough.
        var isAdminOrManager = userRoles.Any(role => 
            role.Equals("Админ", StringComparison.OrdinalIgnoreCase) || 
            role.Equals("Manager", StringComparison.OrdinalIgnoreCase));

        // On refusal, all of the caller's roles are joined with ", " into the warning so the log
        // shows why the check failed.
        if (!isAdminOrManager)
        {
            _logger.LogWarning("Пользователь {UserId} не имеет прав для создания запланированных отчетов. Роли: {Roles}", 
                currentUserId, string.Join(", ", userRoles));
            throw new UnauthorizedAccessException("Недостаточно прав для создания запланированных отчетов");
        }

        // Проверяем, что шаблон отчета существует
        var reportTemplateExists = await _context.ReportTemplates
            .AnyAsync(rt => rt.Id == request.ReportTemplateId, cancellationToken);

        // The existence check runs before the insert, so an unknown template id is reported as
        // NotFoundException and nothing is added.
        if (!reportTemplateExists)
        {
            _logger.LogWarning("Шаблон отчета {TemplateId} не найден", request.ReportTemplateId);
            throw new NotFoundException(nameof(ReportTemplate), request.ReportTemplateId);
        }

        // ScheduleCron and Recipients are stored exactly as given; nothing here parses the cron
        // text or checks the recipients, and an empty array is accepted.
        var scheduledReport = new ScheduledReport
        {
            Id = Guid.NewGuid(),
            ReportTemplateId = request.ReportTemplateId,
            ScheduleCron = request.ScheduleCron,
            Recipients = request.Recipients,
            IsActive = request.IsActive,
            CreatedAt = DateTime.UtcNow
        };

        _context.ScheduledReports.Add(scheduledReport);
        // The saved row is what the read-back below finds; if the save throws, no DTO is built.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Запланированный отчет {ScheduledReportId} успешно создан пользователем {UserId}", 
            scheduledReport.Id, currentUserId);

        // ReportTemplateName comes from the joined template. LastGeneratedAt is copied from the
        // row, and this handler never sets it.
        return await _context.ScheduledReports
            .Include(sr => sr.ReportTemplate)
            .Where(sr => sr.Id == scheduledReport.Id)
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
            .FirstAsync(cancellationToken);
    }
}
