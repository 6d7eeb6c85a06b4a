/*
 * Deletes a report template, and only its owner may do so. Handle needs a user id, loads the
 * template by id, and throws NotFoundException for an unknown id or UnauthorizedAccessException
 * when the caller is not the owner. Only then does it remove and save. Because the existence check
 * comes before the ownership check, callers can tell a missing template from one they do not own.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Reports.Commands.DeleteReportTemplate;

public class DeleteReportTemplateCommandHandler : IRequestHandler<DeleteReportTemplateCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<DeleteReportTemplateCommandHandler> _logger;

    public DeleteReportTemplateCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<DeleteReportTemplateCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Unit> Handle(DeleteReportTemplateCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation("Пользователь {UserId} удаляет шаблон отчета {TemplateId}", currentUserId, request.Id);

        // The template is loaded without its owner, since the comparison below needs only OwnerId.
        var template = await _context.ReportTemplates
            .FirstOrDefaultAsync(rt => rt.Id == request.Id, cancellationToken);

        if (template is null)
        {
            _logger.LogWarning("Шаблон отчета {TemplateId} не найден", request.Id);
            throw new NotFoundException(nameof(Domain.Entities.ReportTemplate), request.Id);
        }

        // The IsShared flag does not matter here: a shared template can still be deleted only by
        // its owner.
        if (template.OwnerId != currentUserId)
        {
            _logger.LogWarning("Пользователь {UserId} не имеет прав для удаления шаблона {TemplateId}", currentUserId, request.Id);
            throw new UnauthorizedAccessException("У вас нет прав для удаления этого шаблона");
        }

        // Scheduled reports built on this template are not loaded or checked before the template
        // is removed.
        _context.ReportTemplates.Remove(template);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Шаблон отчета {TemplateId} успешно удален пользователем {UserId}", 
            request.Id, currentUserId);

        return Unit.Value;
    }
}
