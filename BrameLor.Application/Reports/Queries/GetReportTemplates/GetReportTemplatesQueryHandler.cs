/*
 * Lists the report templates the calling user can see, newest first. Handle builds one query over
 * ReportTemplates, applies one of two visibility filters depending on OnlyShared, then projects
 * each row into the same DTO shape as the single-template handler.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Reports.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Reports.Queries.GetReportTemplates;

/// <summary>
/// Обработчик запроса получения списка шаблонов отчетов
/// </summary>
public class GetReportTemplatesQueryHandler : IRequestHandler<GetReportTemplatesQuery, List<ReportTemplateDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetReportTemplatesQueryHandler> _logger;

    public GetReportTemplatesQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetReportTemplatesQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<List<ReportTemplateDto>> Handle(
        GetReportTemplatesQuery request, 
        CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId;

        _logger.LogInformation(
            "Пользователь {UserId} запрашивает список шаблонов отчетов (OnlyShared: {OnlyShared})", 
            currentUserId, 
            request.OnlyShared);

        var query = _context.ReportTemplates
            .Include(rt => rt.Owner)
            .AsQueryable();

        // Only an explicit true limits the result to shared templates. Null and false both go to
        // the else branch, which also adds the caller's own private templates, so false does not
        // mean "only private".
        if (request.OnlyShared == true)
        {
            query = query.Where(rt => rt.IsShared);
        }
        else
        {
            query = query.Where(rt => rt.IsShared || rt.OwnerId == currentUserId);
        }

        // The whole filtered set is returned with no limit, ordered by CreatedAt descending;
        // OwnerName is null for templates with no owner.
        var templates = await query
            .OrderByDescending(rt => rt.CreatedAt)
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
            .ToListAsync(cancellationToken);

        _logger.LogInformation(
            "Найдено {Count} шаблонов отчетов для пользователя {UserId}", 
            templates.Count, 
            currentUserId);

        return templates;
    }
}
