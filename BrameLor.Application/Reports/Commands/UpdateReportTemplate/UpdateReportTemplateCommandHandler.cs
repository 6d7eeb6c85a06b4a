/*
 * Updates a report template's name, configuration and shared flag on behalf of its owner. Handle
 * takes the caller's id from the current-user service and loads the template by id. It throws
 * NotFoundException when the template is absent, and UnauthorizedAccessException when the
 * template's OwnerId differs from the caller's id. Only after both checks does it copy the three
 * request values onto the entity and save through the context. The user and template ids are
 * logged at the start, on each refusal and on success.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Reports.Commands.UpdateReportTemplate;

/// <summary>
/// Обработчик команды обновления шаблона отчета
/// </summary>
public class UpdateReportTemplateCommandHandler : IRequestHandler<UpdateReportTemplateCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<UpdateReportTemplateCommandHandler> _logger;

    public UpdateReportTemplateCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<UpdateReportTemplateCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Unit> Handle(UpdateReportTemplateCommand request, CancellationToken cancellationToken)
    {
        // Without an authenticated user id, nothing is queried or logged.
        var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation("Пользователь {UserId} обновляет шаблон отчета {TemplateId}", currentUserId, request.Id);

        // Получаем шаблон отчета
        var reportTemplate = await _context.ReportTemplates
            .FirstOrDefaultAsync(rt => rt.Id == request.Id, cancellationToken);

        if (reportTemplate == null)
        {
            _logger.LogWarning("Шаблон отчета {TemplateId} не найден", request.Id);
            throw new NotFoundException(nameof(Domain.Entities.ReportTemplate), request.Id);
        }

        // Проверяем, что пользователь является владельцем шаблона
        if (reportTemplate.OwnerId != currentUserId)
        {
            _logger.LogWarning("Пользователь {UserId} не имеет прав для обновления шаблона {TemplateId}", currentUserId, request.Id);
            // Only the owner may change a template. IsShared plays no part in this check, so a
            // shared template can still be edited by its owner alone.
            throw new UnauthorizedAccessException("У вас нет прав для обновления этого шаблона");
        }

        // Обновляем свойства шаблона
        reportTemplate.Name = request.Name;
        reportTemplate.Config = request.Config;
        // All three values are copied exactly as the request carries them, because this handler
        // validates none of them.
        reportTemplate.IsShared = request.IsShared;

        // Until this call the assignments exist only on the entity that was loaded.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Шаблон отчета {TemplateId} успешно обновлен пользователем {UserId}", request.Id, currentUserId);

        return Unit.Value;
    }
}
