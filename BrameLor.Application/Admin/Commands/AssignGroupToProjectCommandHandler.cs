/*
 * Grants a user group access to a project by inserting one ProjectGroupAccess row that carries the
 * requested RoleId. The project, the group and any existing access are read untracked in that
 * order. A missing project or group throws NotFoundException, and an existing grant for the same
 * pair ends the call without changes. The group is loaded with its Members so the final log can
 * report how many users gained access.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Admin.Commands;

public class AssignGroupToProjectCommandHandler : IRequestHandler<AssignGroupToProjectCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<AssignGroupToProjectCommandHandler> _logger;

    public AssignGroupToProjectCommandHandler(IApplicationDbContext context, ILogger<AssignGroupToProjectCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task Handle(AssignGroupToProjectCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("📁 Начинаем назначение группы {GroupId} к проекту {ProjectId}", 
            request.GroupId, request.ProjectId);

        // Проверяем существование проекта
        var project = await _context.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == request.ProjectId, cancellationToken);

        if (project is null)
        {
            _logger.LogWarning("⚠️ Проект с ID {ProjectId} не найден", request.ProjectId);
            throw new BrameLor.Application.Common.Exceptions.NotFoundException(nameof(Project), request.ProjectId);
        }

        // Проверяем существование группы
        var group = await _context.UserGroups
            .AsNoTracking()
            .Include(g => g.Members)
            .FirstOrDefaultAsync(g => g.Id == request.GroupId, cancellationToken);

        if (group is null)
        {
            _logger.LogWarning("⚠️ Группа с ID {GroupId} не найдена", request.GroupId);
            throw new BrameLor.Application.Common.Exceptions.NotFoundException(nameof(UserGroup), request.GroupId);
        }

        // Проверяем, не назначена ли уже группа к проекту (без проверки роли - каждая группа может быть назначена один раз)
        var existingAccess = await _context.ProjectGroupAccesses
            .AsNoTracking()
            .FirstOrDefaultAsync(pga => pga.ProjectId == request.ProjectId && pga.UserGroupId == request.GroupId, cancellationToken);

        if (existingAccess is not null)
        {
            _logger.LogInformation("ℹ️ Группа {GroupId} уже назначена на проект {ProjectId}", 
                request.GroupId, request.ProjectId);
            return; // Группа уже назначена, ничего делать не нужно
        }

        // Назначаем группу к проекту
        var projectGroupAccess = new ProjectGroupAccess
        {
            Id = Guid.NewGuid(),
            ProjectId = request.ProjectId,
            UserGroupId = request.GroupId,
            GrantedAt = DateTime.UtcNow,
            RoleId = request.RoleId
        };

        _context.ProjectGroupAccesses.Add(projectGroupAccess);
        await _context.SaveChangesAsync(cancellationToken);


        _logger.LogInformation("✅ Группа {GroupId} ({GroupName}) успешно назначена на проект {ProjectId} ({ProjectName}). " +
            "Доступ получили {MemberCount} пользователей", 
            request.GroupId, group.Name, request.ProjectId, project.Name, group.Members.Count);
    }
}
