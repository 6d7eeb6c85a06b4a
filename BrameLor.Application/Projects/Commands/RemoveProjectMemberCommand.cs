/*
 * Removes one user's membership from a project after three checks: the caller must be signed in,
 * must hold the "Редактирование проектов" permission on the project, and the target membership
 * must exist. Members whose Role text is in the shared admin role set get extra protection: the
 * caller must also hold an admin role in this same project, and at least two admin members must
 * exist. After the row is deleted and saved, the removed user is notified, and a failed
 * notification is only logged.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Projects.Commands;

/// <summary>
/// Удаление участника из проекта.
/// </summary>
public record RemoveProjectMemberCommand(Guid ProjectId, long UserId) : IRequest;

public class RemoveProjectMemberCommandHandler : IRequestHandler<RemoveProjectMemberCommand>
{
    private IApplicationDbContext _context;
    private ICurrentUserService _currentUserService;
    private IProjectAuthorizationService _projectAuthorizationService;
    private IVFSNotificationService _vfsNotificationService;
    private ILogger<RemoveProjectMemberCommandHandler> _logger;
    /// <summary>
    /// Holds the same set instance as ProjectMemberRoleRules.AdminProjectRoles, so both places
    /// agree on which role names count as admin.
    /// </summary>
    private static readonly HashSet<string> AdminProjectRoles =
        Application.Projects.Common.ProjectMemberRoleRules.AdminProjectRoles;

    public RemoveProjectMemberCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService,
        IVFSNotificationService vfsNotificationService,
        ILogger<RemoveProjectMemberCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _projectAuthorizationService = projectAuthorizationService;
        _vfsNotificationService = vfsNotificationService;
        _logger = logger;
    }

    public async Task Handle(RemoveProjectMemberCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId;
        if (currentUserId == null)
        {
            throw new UnauthorizedAccessException("Пользователь не авторизован");
        }

        // Проверяем права доступа - нужно право на редактирование проекта
        bool hasAccess = await _projectAuthorizationService.HasPermissionAsync(
            currentUserId.Value, request.ProjectId, "Редактирование проектов", cancellationToken);

        if (!hasAccess)
        {
            throw new ForbiddenAccessException();
        }

        var member = await _context.ProjectMembers
            .FirstOrDefaultAsync(m => m.ProjectId == request.ProjectId && m.UserId == request.UserId, cancellationToken);

        if (member == null)
        {
            // A membership that does not exist is reported as NotFoundException rather than being
            // ignored.
            throw new NotFoundException("ProjectMember", $"ProjectId: {request.ProjectId}, UserId: {request.UserId}");
        }

        // ✅ Защита: нельзя удалить администратора проекта, если инициатор не является администратором проекта
        if (AdminProjectRoles.Contains(member.Role))
        {
            // The caller's admin status is read only from their membership in this project; a
            // global role does not count, and a caller with no membership here is refused.
            var initiatorMember = await _context.ProjectMembers
                .FirstOrDefaultAsync(m => m.ProjectId == request.ProjectId && m.UserId == currentUserId.Value, cancellationToken);

            // Инициатор должен быть администратором проекта (через ProjectMember, не глобально!)
            if (initiatorMember == null || !AdminProjectRoles.Contains(initiatorMember.Role))
            {
                _logger.LogWarning("🚫 Попытка удалить администратора {TargetUserId} из проекта {ProjectId} пользователем {InitiatorUserId} с ролью {InitiatorRole}",
                    request.UserId, request.ProjectId, currentUserId.Value, initiatorMember?.Role ?? "нет роли");
                throw new ForbiddenAccessException("Недостаточно прав для удаления администратора проекта");
            }

            // ✅ Защита: нельзя удалить последнего администратора проекта
            var adminCount = (await _context.ProjectMembers
                .Where(m => m.ProjectId == request.ProjectId)
                .Select(m => m.ProjectRole != null ? m.ProjectRole.Name : m.Role)
                .ToListAsync(cancellationToken))
                .Count(name => AdminProjectRoles.Contains(name));

            // Each member's role name comes from its linked ProjectRole when one exists and from
            // the Role text otherwise, and the names are matched against the set in memory after
            // loading. For example, two admin members give a count of 2 and removal goes on, while
            // a sole admin gives 1 and removal is refused. An admin caller can remove themselves
            // only while another admin remains.
            if (adminCount <= 1)
            {
                _logger.LogWarning("🚫 Попытка удалить последнего администратора {UserId} из проекта {ProjectId}",
                    request.UserId, request.ProjectId);
                throw new InvalidOperationException("Невозможно удалить последнего администратора проекта");
            }
        }

        // The delete is saved before notifying, so the notification is sent only after the
        // membership is actually gone.
        _context.ProjectMembers.Remove(member);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("✅ Участник {UserId} удалён из проекта {ProjectId}", request.UserId, request.ProjectId);

        // ✅ Отправляем уведомление удаленному пользователю, чтобы он обновил диск
        try
        {
            // This tells the removed user that their membership ended. Any exception is caught and
            // logged, and the removal stays committed.
            await _vfsNotificationService.NotifyProjectMemberRemovedAsync(request.UserId, request.ProjectId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Ошибка при отправке уведомления об удалении из проекта {ProjectId} пользователю {UserId}",
                request.ProjectId, request.UserId);
            // Не прерываем выполнение, если не удалось отправить уведомление
        }
    }
}
