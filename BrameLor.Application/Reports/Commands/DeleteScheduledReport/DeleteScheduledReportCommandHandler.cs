/*
 * Deletes a scheduled report when the caller holds an admin or manager role. Handle needs a user
 * id, then checks roles, then looks up the report by id and throws NotFoundException if it is
 * absent. Only after that does it remove and save. Ownership is never checked, so any caller with
 * one of those roles may delete any scheduled report.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Reports.Commands.DeleteScheduledReport;

public class DeleteScheduledReportCommandHandler : IRequestHandler<DeleteScheduledReportCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<DeleteScheduledReportCommandHandler> _logger;

    public DeleteScheduledReportCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<DeleteScheduledReportCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Unit> Handle(DeleteScheduledReportCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation("Пользователь {UserId} удаляет запланированный отчет {ScheduledReportId}", currentUserId, request.Id);

        // Проверяем права доступа - только ответственные и администраторы могут удалять
        var userRoles = _currentUserService.UserRoles ?? Array.Empty<string>();
        // Roles match by ordinal comparison with case ignored, and a null role list counts as
        // empty and fails. This check comes before the lookup, so a caller without the role is
        // refused even for an id that does not exist.
        var isAdminOrManager = userRoles.Any(role => 
            role.Equals("Админ", StringComparison.OrdinalIgnoreCase) || 
            role.Equals("Manager", StringComparison.OrdinalIgnoreCase));

        if (!isAdminOrManager)
        {
            _logger.LogWarning("Пользователь {UserId} не имеет прав для удаления запланированных отчетов. Роли: {Roles}", 
                currentUserId, string.Join(", ", userRoles));
            throw new UnauthorizedAccessException("Недостаточно прав для удаления запланированных отчетов");
        }

        // The lookup happens only after the role check has passed, so unauthorised callers never
        // trigger a database read.
        var scheduledReport = await _context.ScheduledReports
            .FirstOrDefaultAsync(sr => sr.Id == request.Id, cancellationToken);

        if (scheduledReport is null)
        {
            _logger.LogWarning("Запланированный отчет {ScheduledReportId} не найден", request.Id);
            throw new NotFoundException(nameof(Domain.Entities.ScheduledReport), request.Id);
        }

        // Only the scheduled report row is removed; its template stays in place.
        _context.ScheduledReports.Remove(scheduledReport);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Запланированный отчет {ScheduledReportId} успешно удален пользователем {UserId}", 
            request.Id, currentUserId);

        return Unit.Value;
    }
}
