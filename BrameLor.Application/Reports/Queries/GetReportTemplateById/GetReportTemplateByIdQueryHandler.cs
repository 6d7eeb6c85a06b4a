/*
 * Loads one report template by id and returns it only if it is shared or owned by the calling
 * user. Handle projects the template and its owner's name into a DTO in a single query. It checks
 * that the template exists before it checks access. An unknown id gives NotFoundException, and an
 * existing private template owned by someone else gives UnauthorizedAccessException.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Reports.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Reports.Queries.GetReportTemplateById;

/// <summary>
/// Обработчик запроса получения шаблона отчета по ID
/// </summary>
public class GetReportTemplateByIdQueryHandler : IRequestHandler<GetReportTemplateByIdQuery, ReportTemplateDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetReportTemplateByIdQueryHandler> _logger;

    public GetReportTemplateByIdQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetReportTemplateByIdQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<ReportTemplateDto> Handle(
        GetReportTemplateByIdQuery request, 
        CancellationToken cancellationToken)
    {
        // Unlike the history and dashboard handlers, this handler does not require the user id to
        // be present; the value goes into the log entries and the ownership comparison.
        var currentUserId = _currentUserService.UserId;

        _logger.LogInformation(
            "Пользователь {UserId} запрашивает шаблон отчета {TemplateId}", 
            currentUserId, 
            request.Id);

        // FirstOrDefaultAsync returns null when no row matches, which leads to the not-found
        // branch below. OwnerName is null for a template without an owner.
        var template = await _context.ReportTemplates
            .Include(rt => rt.Owner)
            .Where(rt => rt.Id == request.Id)
            .Select(rt => new ReportTemplateDto
            {
                Id = rt.Id,
                Name = rt.Name,
                Config = rt.Config,
                OwnerId = rt.OwnerId,
                OwnerName = rt.Owner != null ? rt.Owner.FullName : null,
                IsShared = rt.IsShared,
                CreatedAt = rt.CreatedAt
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (template == null)
        {
            _logger.LogWarning(
                "Шаблон отчета {TemplateId} не найден", 
                request.Id);
            throw new NotFoundException(nameof(Domain.Entities.ReportTemplate), request.Id);
        }

        // A shared template passes for any caller. Otherwise OwnerId must equal the caller's id,
        // so a private template owned by another user is rejected even though it exists.
        if (!template.IsShared && template.OwnerId != currentUserId)
        {
            _logger.LogWarning(
                "Пользователь {UserId} не имеет доступа к шаблону отчета {TemplateId}", 
                currentUserId, 
                request.Id);
            throw new UnauthorizedAccessException("У вас нет доступа к этому шаблону отчета");
        }

        return template;
    }
}
