/*
 * Deletes a role after three checks in order: the role must exist, its name must not be a
 * protected system role, and no user may hold it. Its permission link rows are loaded and removed
 * in the same SaveChangesAsync call as the role. After the save, an audit entry and a
 * warning-level log line record the deletion, using the name read before removal.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Admin.Commands;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Security;

namespace BrameLor.Application.Admin.Commands;

public record DeleteRoleCommand : IRequest
{
    public int RoleId { get; init; }
}

public class DeleteRoleCommandHandler : IRequestHandler<DeleteRoleCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly IAuditLogService _auditLogService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<DeleteRoleCommandHandler> _logger;

    public DeleteRoleCommandHandler(
        IApplicationDbContext context,
        IAuditLogService auditLogService,
        ICurrentUserService currentUserService,
        ILogger<DeleteRoleCommandHandler> logger)
    {
        _context = context;
        _auditLogService = auditLogService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task Handle(DeleteRoleCommand request, CancellationToken cancellationToken)
    {
        var role = await _context.Roles
            .FirstOrDefaultAsync(r => r.Id == request.RoleId, cancellationToken);

        if (role == null)
        {
            throw new NotFoundException("Role", request.RoleId);
        }

        // Системные роли удалять нельзя.
        // Проверяется явно, до остальных гвардов — не зависит от состояния данных БД.
        if (SystemRoles.IsProtected(role.Name))
        {
            throw new InvalidOperationException($"Системные роли нельзя удалять.");
        }

        // Any UserRole row blocks deletion, so the role must be unassigned from every user first.
        // Nothing has been staged for removal when this throws.
        var hasUsers = await _context.UserRoles
            .AnyAsync(ur => ur.RoleId == request.RoleId, cancellationToken);

        if (hasUsers)
        {
            throw new InvalidOperationException($"Невозможно удалить роль, так как она назначена пользователям.");
        }

        // The link rows are removed explicitly and committed in the same save as the role.
        var rolePermissions = await _context.RolePermissions
            .Where(rp => rp.RoleId == request.RoleId)
            .ToListAsync(cancellationToken);

        foreach (var rp in rolePermissions)
        {
            _context.RolePermissions.Remove(rp);
        }

        _context.Roles.Remove(role);
        await _context.SaveChangesAsync(cancellationToken);

        // Логирование
        var currentUserId = _currentUserService.UserId ?? 0;
        // The removed role's name is still readable from the tracked object in memory.
        // request.RoleId is logged as the entity id.
        await _auditLogService.LogAsync(
            currentUserId,
            "DeleteRole",
            "Role",
            request.RoleId.ToString(),
            $"Role '{role.Name}' deleted by admin",
            null,
            cancellationToken);

        _logger.LogWarning(
            "⚠️ Роль '{RoleName}' удалена администратором {AdminId}",
            role.Name, currentUserId);
    }
}
