/*
 * Removes a user group's assignment from a task by deleting its TaskGroupAssignments row. It logs
 * the start, looks the row up by task id and group id together, and then either logs that nothing
 * is assigned or removes the row and saves.
 */
using System;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Admin.Commands;

/// <summary>
/// Обработчик команды для удаления группы пользователей из задачи
/// </summary>
public class RemoveGroupFromTaskCommandHandler : IRequestHandler<RemoveGroupFromTaskCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RemoveGroupFromTaskCommandHandler> _logger;
    
    public RemoveGroupFromTaskCommandHandler(IApplicationDbContext context, 
        ILogger<RemoveGroupFromTaskCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task Handle(RemoveGroupFromTaskCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("📝🚫 Начинаем удаление группы {GroupId} из задачи {TaskId}", 
            request.GroupId, request.TaskId);

        // Both ids must match, so the same group's assignments to other tasks stay in place.
        var existingAssignment = await _context.TaskGroupAssignments
            .FirstOrDefaultAsync(tga => 
                tga.TaskId == request.TaskId && 
                tga.UserGroupId == request.GroupId, 
                cancellationToken);
        
        // A missing assignment is not an error: the method returns without saving, so repeating
        // the same request only logs and returns.
        if (existingAssignment == null)
        {
            _logger.LogInformation("ℹ️ Группа {GroupId} не назначена на задачу {TaskId}", 
                request.GroupId, request.TaskId);
            return;
        }

        // The success message is logged only after SaveChangesAsync completes; if the save throws,
        // no success is logged.
        _context.TaskGroupAssignments.Remove(existingAssignment);
        await _context.SaveChangesAsync(cancellationToken);
        
        _logger.LogInformation("✅ Группа {GroupId} успешно удалена из задачи {TaskId}", 
            request.GroupId, request.TaskId);
    }
}
