/*
 * Adds a user to a user group after confirming both exist, by inserting one UserGroupMember row.
 * The group, the user and any existing membership are each read untracked in that order, so a
 * missing group is reported before a missing user. A repeat request for a pair that already exists
 * logs and returns without writing, so the call can be repeated safely.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Admin.Commands;

public class AddUserToGroupCommandHandler : IRequestHandler<AddUserToGroupCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<AddUserToGroupCommandHandler> _logger;

    public AddUserToGroupCommandHandler(IApplicationDbContext context, ILogger<AddUserToGroupCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task Handle(AddUserToGroupCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("👤 Начинаем добавление пользователя {UserId} в группу {GroupId}", 
            request.UserId, request.GroupId);

        // Проверяем существование группы
        var group = await _context.UserGroups
            .AsNoTracking()
            .FirstOrDefaultAsync(g => g.Id == request.GroupId, cancellationToken);

        if (group is null)
        {
            _logger.LogWarning("⚠️ Группа с ID {GroupId} не найдена", request.GroupId);
            throw new BrameLor.Application.Common.Exceptions.NotFoundException(nameof(UserGroup), request.GroupId);
        }

        // Проверяем существование пользователя
        var user = await _context.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);

        if (user is null)
        {
            _logger.LogWarning("⚠️ Пользователь с ID {UserId} не найден", request.UserId);
            throw new BrameLor.Application.Common.Exceptions.NotFoundException(nameof(User), request.UserId);
        }

        // Проверяем, не состоит ли уже пользователь в группе
        var existingMember = await _context.UserGroupMembers
            .AsNoTracking()
            .FirstOrDefaultAsync(ugm => ugm.UserGroupId == request.GroupId && ugm.UserId == request.UserId, cancellationToken);

        // A duplicate pair returns normally instead of throwing, so callers cannot tell from the
        // outcome whether a row was actually added.
        if (existingMember is not null)
        {
            _logger.LogInformation("ℹ️ Пользователь {UserId} уже состоит в группе {GroupId}", 
                request.UserId, request.GroupId);
            return; // Пользователь уже в группе, ничего делать не нужно
        }

        // Добавляем пользователя в группу
        var userGroupMember = new UserGroupMember
        {
            Id = Guid.NewGuid(),
            UserGroupId = request.GroupId,
            UserId = request.UserId,
            AddedAt = DateTime.UtcNow
        };

        _context.UserGroupMembers.Add(userGroupMember);
        // Nothing is persisted until this call; Add only stages the row in the context.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("✅ Пользователь {UserId} успешно добавлен в группу {GroupId} - {GroupName}", 
            request.UserId, request.GroupId, group.Name);
    }
}
