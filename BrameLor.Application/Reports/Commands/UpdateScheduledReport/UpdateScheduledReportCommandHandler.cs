/*
 * Changes the schedule, recipient list and active flag of a scheduled report. Unlike the other
 * update handlers here, Handle checks the caller's role rather than ownership. After resolving the
 * caller's id, it requires one of two role names from the current-user service. Only then does it
 * load the scheduled report by id, throw NotFoundException if the report is absent, overwrite the
 * three fields and save. The user id appears in each log entry even though access does not depend
 * on it.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

namespace BrameLor.Application.Reports.Commands.UpdateScheduledReport;

/// <summary>
/// Обработчик команды обновления запланированного отчета
/// </summary>
public class UpdateScheduledReportCommandHandler : IRequestHandler<UpdateScheduledReportCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<UpdateScheduledReportCommandHandler> _logger;

    public UpdateScheduledReportCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<UpdateScheduledReportCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Unit> Handle(UpdateScheduledReportCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation("Пользователь {UserId} обновляет запланированный отчет {ScheduledReportId}", currentUserId, request.Id);

        // Проверяем роли пользователя (должен быть Менеджер или Админ для работы с запланированными отчетами)
        var userRoles = _currentUserService.UserRoles ?? Array.Empty<string>();
        // A null role list is treated as empty and so fails this check. The check passes when any
        // role equals "Админ" or "Manager", ignoring case. For example, roles ["viewer",
        // "manager"] pass, while ["Viewer"] alone is rejected.
        if (!userRoles.Any(role => role.Equals("Админ", StringComparison.OrdinalIgnoreCase) || role.Equals("Manager", StringComparison.OrdinalIgnoreCase)))
        {
            // The caller's roles are joined into one comma-separated string for the log, for
            // example "Viewer, Editor", or an empty string when there are none.
            _logger.LogWarning("Пользователь {UserId} не имеет прав для обновления запланированных отчетов. Роли: {Roles}", currentUserId, string.Join(", ", userRoles));
            // Because the role check comes first, a caller without a required role is refused
            // before the database is queried, whether or not the report exists.
            throw new UnauthorizedAccessException("Недостаточно прав для обновления запланированных отчетов");
        }

        // Получаем запланированный отчет
        var scheduledReport = await _context.ScheduledReports
            .FirstOrDefaultAsync(sr => sr.Id == request.Id, cancellationToken);

        if (scheduledReport == null)
        {
            _logger.LogWarning("Запланированный отчет {ScheduledReportId} не найден", request.Id);
            throw new NotFoundException(nameof(Domain.Entities.ScheduledReport), request.Id);
        }

        // Обновляем свойства запланированного отчета
        scheduledReport.ScheduleCron = request.ScheduleCron;
        scheduledReport.Recipients = request.Recipients;
        // The cron text and recipients are stored as given. Nothing here parses the expression or
        // checks the recipient entries.
        scheduledReport.IsActive = request.IsActive;

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Запланированный отчет {ScheduledReportId} успешно обновлен пользователем {UserId}", request.Id, currentUserId);

        return Unit.Value;
    }
}
