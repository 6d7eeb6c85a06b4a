/*
 * Creates a report template owned by the calling user and returns it as a ReportTemplateDto.
 * Handle takes the caller's id, copies name, config and sharing flag from the request into a new
 * entity, saves it, then queries the saved row back with the owner joined. The save has to finish
 * first, since the read-back filters the database by the new id and FirstAsync throws if nothing
 * matches.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Reports.Common;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Reports.Commands.CreateReportTemplate;

public class CreateReportTemplateCommandHandler : IRequestHandler<CreateReportTemplateCommand, ReportTemplateDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CreateReportTemplateCommandHandler> _logger;

    public CreateReportTemplateCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<CreateReportTemplateCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<ReportTemplateDto> Handle(CreateReportTemplateCommand request, CancellationToken cancellationToken)
    {
        // Without a user id nothing is created; with one, it becomes OwnerId and appears in both
        // log entries.
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("Пользователь не авторизован");

        _logger.LogInformation("Пользователь {UserId} создает шаблон отчета '{Name}'", 
            currentUserId, request.Name);

        // Config is stored as the raw string from the request; nothing here parses or checks it,
        // and an empty string passes as is.
        var template = new ReportTemplate
        {
            Id = Guid.NewGuid(),
            Name = request.Name,
            Config = request.Config,
            OwnerId = currentUserId,
            IsShared = request.IsShared,
            CreatedAt = DateTime.UtcNow
        };

        _context.ReportTemplates.Add(template);
        // After this call the row exists in the database, which the query below depends on.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Шаблон отчета {TemplateId} '{Name}' успешно создан пользователем {UserId}", 
            template.Id, template.Name, currentUserId);

        // The projection guards Owner against null and yields a null OwnerName in that case
        // instead of failing; every other field is copied from the saved row.
        return await _context.ReportTemplates
            .Include(rt => rt.Owner)
            .Where(rt => rt.Id == template.Id)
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
            .FirstAsync(cancellationToken);
    }
}
