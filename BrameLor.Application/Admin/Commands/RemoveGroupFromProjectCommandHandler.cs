/*
 * Removes a user group's access to a project by deleting its ProjectGroupAccesses row. It logs the
 * start, looks the row up by project id and group id together, and then either logs that nothing
 * is assigned or removes the row and saves.
 */
using System;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Admin.Commands;

/// <summary>
/// Обработчик команды для удаления группы пользователей из проекта
/// </summary>
public class RemoveGroupFromProjectCommandHandler : IRequestHandler<RemoveGroupFromProjectCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RemoveGroupFromProjectCommandHandler> _logger;
    
    public RemoveGroupFromProjectCommandHandler(IApplicationDbContext context, 
        ILogger<RemoveGroupFromProjectCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task Handle(RemoveGroupFromProjectCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("📁🚫 Начинаем удаление группы {GroupId} из проекта {ProjectId}", 
            request.GroupId, request.ProjectId);

        // Both ids must match, so the same group's access to other projects stays in place.
        var existingAccess = await _context.ProjectGroupAccesses
            .FirstOrDefaultAsync(pga => 
                pga.ProjectId == request.ProjectId && 
                pga.UserGroupId == request.GroupId, 
                cancellationToken);
        
        // A missing row is not an error: the method returns without saving, so repeating the same
        // request only logs and returns.
        if (existingAccess == null)
        {
            _logger.LogInformation("ℹ️ Группа {GroupId} не назначена на проект {ProjectId}", 
                request.GroupId, request.ProjectId);
            return;
        }

        // The success message is logged only after SaveChangesAsync completes; if the save throws,
        // no success is logged.
        _context.ProjectGroupAccesses.Remove(existingAccess);
        await _context.SaveChangesAsync(cancellationToken);
        
        _logger.LogInformation("✅ Группа {GroupId} успешно удалена из проекта {ProjectId}", 
            request.GroupId, request.ProjectId);
    }
}
