/*
 * Takes a user out of a user group by deleting the matching UserGroupMembers row. It logs the
 * start, looks the row up by group id and user id together, and then either logs that the user is
 * not a member or removes the row and saves.
 */
using System;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Admin.Commands;

/// <summary>
/// Обработчик команды для удаления пользователя из группы
/// </summary>
public class RemoveUserFromGroupCommandHandler : IRequestHandler<RemoveUserFromGroupCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RemoveUserFromGroupCommandHandler> _logger;
    
    public RemoveUserFromGroupCommandHandler(IApplicationDbContext context, 
        ILogger<RemoveUserFromGroupCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task Handle(RemoveUserFromGroupCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("🚪 Начинаем удаление пользователя {UserId} из группы {GroupId}", 
            request.UserId, request.GroupId);

        // Both ids must match, so the user's membership in other groups stays in place.
        var existingMember = await _context.UserGroupMembers
            .FirstOrDefaultAsync(ugm => 
                ugm.UserGroupId == request.GroupId && 
                ugm.UserId == request.UserId, 
                cancellationToken);
        
        // A user who is not a member is not an error: the method returns without saving, so
        // repeating the same request only logs and returns.
        if (existingMember == null)
        {
            _logger.LogInformation("ℹ️ Пользователь {UserId} не состоит в группе {GroupId}", 
                request.UserId, request.GroupId);
            return;
        }

        // The success message is logged only after SaveChangesAsync completes; if the save throws,
        // no success is logged.
        _context.UserGroupMembers.Remove(existingMember);
        await _context.SaveChangesAsync(cancellationToken);
        
        _logger.LogInformation("✅ Пользователь {UserId} успешно удален из группы {GroupId}", 
            request.UserId, request.GroupId);
    }
}
