/*
 * Deletes a user group only when nothing still refers to it. The group is loaded together with its
 * project accesses and task assignments, and an entry in either collection stops the call. Each
 * refusal writes a warning log and throws InvalidOperationException with the count. A group that
 * passes both checks is removed in one save, and then an audit entry and an information log are
 * written.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Admin.Commands;

/// <summary>
/// Команда для удаления группы пользователей
/// </summary>
public record DeleteUserGroupCommand : IRequest
{
    public required Guid Id { get; init; }
}

/// <summary>
/// Обработчик команды удаления группы пользователей
/// </summary>
public class DeleteUserGroupCommandHandler : IRequestHandler<DeleteUserGroupCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly IAuditLogService _auditLogService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<DeleteUserGroupCommandHandler> _logger;

    public DeleteUserGroupCommandHandler(
        IApplicationDbContext context,
        IAuditLogService auditLogService,
        ICurrentUserService currentUserService,
        ILogger<DeleteUserGroupCommandHandler> logger)
    {
        _context = context;
        _auditLogService = auditLogService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task Handle(DeleteUserGroupCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("🗑️ Начинаем удаление группы пользователей: {GroupId}", request.Id);

        // Проверка существования группы
        var group = await _context.UserGroups
            .Include(g => g.ProjectAccesses)
            .Include(g => g.TaskAssignments)
            .FirstOrDefaultAsync(g => g.Id == request.Id, cancellationToken);

        // Both collections are eager-loaded by the Include calls, so the checks below count in
        // memory without further queries.
        if (group == null)
        {
            _logger.LogWarning(
                "⚠️ Группа с ID {GroupId} не найдена",
                request.Id);

            throw new NotFoundException(nameof(UserGroup), request.Id);
        }

        // Проверка, не используется ли группа в проектах
        if (group.ProjectAccesses.Any())
        {
            // Projects are checked first. For example, a group linked to 2 projects and 4 tasks
            // fails here with the count 2, and the task check never runs.
            _logger.LogWarning(
                "⚠️ Группа {GroupId} используется в {Count} проектах и не может быть удалена",
                request.Id, group.ProjectAccesses.Count);

            throw new InvalidOperationException(
                $"Группа '{group.Name}' используется в {group.ProjectAccesses.Count} проектах. " +
                $"Удалите группу из всех проектов перед удалением группы.");
        }

        // Проверка, не используется ли группа в задачах
        if (group.TaskAssignments.Any())
        {
            _logger.LogWarning(
                "⚠️ Группа {GroupId} назначена на {Count} задач и не может быть удалена",
                request.Id, group.TaskAssignments.Count);

            throw new InvalidOperationException(
                $"Группа '{group.Name}' назначена на {group.TaskAssignments.Count} задач. " +
                $"Снимите группу со всех задач перед удалением группы.");
        }

        // Удаление группы
        _context.UserGroups.Remove(group);
        // Both loaded collections are empty at this point, so only the group row itself is
        // removed.
        await _context.SaveChangesAsync(cancellationToken);

        // The actor id falls back to 0 when the current user has no id.
        var currentUserId = _currentUserService.UserId ?? 0;

        // Логирование
        await _auditLogService.LogAsync(
            currentUserId,
            "DeleteUserGroup",
            "UserGroup",
            request.Id.ToString(),
            $"User group '{group.Name}' deleted by admin",
            null,
            cancellationToken);

        // group.Name comes from the instance loaded before removal, which stays readable after the
        // save.
        _logger.LogInformation(
            "✅ Группа пользователей успешно удалена: {GroupId} - {Name}",
            request.Id, group.Name);
    }
}
