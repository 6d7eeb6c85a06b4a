/*
 * Replaces a user's whole role set with the list in the command, after permission rules about the
 * «Админ» and «Директор» roles. It loads the target user and their current UserRole rows, finds
 * both special roles by name, and compares current against requested membership to decide which
 * rule applies. Every current row is marked for removal and each requested role is added, then one
 * SaveChangesAsync commits both. An audit entry and a log line follow. A permission failure throws
 * before any row is marked for removal.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrameLor.Application.Admin.Commands;

public class AssignRolesToUserCommandHandler : IRequestHandler<AssignRolesToUserCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly IAuditLogService _auditLogService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<AssignRolesToUserCommandHandler> _logger;

    public AssignRolesToUserCommandHandler(
        IApplicationDbContext context, 
        IAuditLogService auditLogService,
        ICurrentUserService currentUserService,
        ILogger<AssignRolesToUserCommandHandler> logger)
    {
        _context = context;
        _auditLogService = auditLogService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async System.Threading.Tasks.Task Handle(AssignRolesToUserCommand request, CancellationToken cancellationToken)
    {
        // Loaded only to check that the user exists and to put its Email into the audit and log
        // messages.
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);
        if (user == null)
        {
            throw new NotFoundException("User", request.UserId);
        }

        // Получаем текущие роли пользователя
        var existingRoles = await _context.UserRoles
            .Where(ur => ur.UserId == request.UserId)
            .ToListAsync(cancellationToken);

        // Находим ID ролей «Админ» и «Директор»
        var adminRole = await _context.Roles
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Name == "Админ", cancellationToken);

        // If a role with this exact name is missing, its ID stays null below and every rule that
        // depends on that role is skipped.
        var directorRole = await _context.Roles
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Name == "Директор", cancellationToken);

        var adminRoleId = adminRole?.Id;
        var directorRoleId = directorRole?.Id;

        // Текущий пользователь
        var currentUserId = _currentUserService.UserId;
        // User ID 1 counts as the main administrator, as the exception messages say, and is
        // treated as an admin even without an «Админ» role claim.
        var isMainAdmin = currentUserId == 1L;
        var currentUserRoles = _currentUserService.UserRoles ?? Array.Empty<string>();
        var isAdmin = isMainAdmin || currentUserRoles.Any(r => r.Equals("Админ", StringComparison.OrdinalIgnoreCase));

        // Проверяем текущие назначения у целевого пользователя
        bool targetHasAdminRole = adminRoleId.HasValue && existingRoles.Any(r => r.RoleId == adminRoleId.Value);
        // "Has" means the user holds the role now, and "NewHas" means the requested list contains
        // it. Example: admin role ID 1, current roles [2], request [1, 3] gives has=false and
        // new=true, which is a grant.
        bool targetNewHasAdminRole = adminRoleId.HasValue && request.RoleIds.Contains(adminRoleId.Value);

        bool targetHasDirectorRole = directorRoleId.HasValue && existingRoles.Any(r => r.RoleId == directorRoleId.Value);
        bool targetNewHasDirectorRole = directorRoleId.HasValue && request.RoleIds.Contains(directorRoleId.Value);

        // === ПРОВЕРКИ БЕЗОПАСНОСТИ ===
        
        // 1. Главного Админа (ID: 1) нельзя лишать роли Админ
        if (request.UserId == 1L && adminRoleId.HasValue && !targetNewHasAdminRole)
        {
            // Applies to every caller, the main administrator included, so a request for user 1
            // with no admin ID in RoleIds (an empty list, for example) always fails.
            throw new ForbiddenAccessException("Нельзя снять роль 'Админ' с Главного Администратора (ID: 1).");
        }

        // 2. Нельзя выдавать роль «Админ» кому попало. Только Главному Админу.
        if (request.UserId != 1L && adminRoleId.HasValue && !targetHasAdminRole && targetNewHasAdminRole)
        {
            // Only a real grant reaches this point. A target who already has the admin role and
            // keeps it passes for any caller.
            if (!isMainAdmin)
            {
                throw new ForbiddenAccessException("Выдавать роль 'Админ' может только Главный Администратор (ID: 1).");
            }
        }

        // 3. Снимать роль «Админ» может только Админ, и не у себя самого
        if (adminRoleId.HasValue && targetHasAdminRole && !targetNewHasAdminRole)
        {
            if (!isAdmin)
            {
                throw new ForbiddenAccessException("Снимать роль 'Админ' может только другой Админ.");
            }
            // A caller with no known ID is rejected here as well. User 1 never reaches this point,
            // because rule 1 already forbids removing its admin role.
            if (!currentUserId.HasValue || currentUserId.Value == request.UserId)
            {
                throw new ForbiddenAccessException("Снимать роль 'Админ' можно только другому Админу (нельзя снять с себя).");
            }
        }

        // 4. Выдавать/снимать роль «Директор» может только Админ.
        if (directorRoleId.HasValue && targetHasDirectorRole != targetNewHasDirectorRole && !isAdmin)
        {
            // Fires when director membership changes in either direction. If membership is
            // unchanged, including when the role is kept, the check passes for any caller.
            throw new ForbiddenAccessException("Выдавать/снимать роль 'Директор' может только Админ.");
        }

        // Удаляем старые роли
        foreach (var userRole in existingRoles)
        {
            // Rows are removed even for roles that stay in the new list. Those roles are added
            // back as new UserRole entities in the loop below.
            _context.UserRoles.Remove(userRole);
        }

        // Добавляем новые
        foreach (var roleId in request.RoleIds)
        {
            // Each requested ID is looked up separately. An unknown ID throws NotFoundException
            // before SaveChangesAsync, so the removals above are not saved by this call.
            var role = await _context.Roles.FirstOrDefaultAsync(r => r.Id == roleId, cancellationToken);
            if (role == null)
            {
                throw new NotFoundException("Role", roleId);
            }

            var userRole = new UserRole
            {
                UserId = request.UserId,
                RoleId = roleId
            };
            _context.UserRoles.Add(userRole);
        }

        // The removals and the additions go to the database in one save.
        await _context.SaveChangesAsync(cancellationToken);

        // Falls back to actor ID 0 when the current user has no ID.
        var actorId = _currentUserService.UserId ?? 0L;

        // Логируем назначение ролей
        var roleNames = string.Join(", ", request.RoleIds.Select(r => r.ToString()));
        // The roleNames string holds the numeric role IDs joined with ", ", for example [2, 5]
        // becomes "2, 5".
        await _auditLogService.LogAsync(
            actorId,
            "AssignRolesToUser",
            "User",
            request.UserId.ToString(),
            $"Roles assigned to user {user.Email}: {roleNames}",
            null,
            cancellationToken);

        _logger.LogInformation("✅ Роли назначены пользователю {Email}: {Roles}", user.Email, roleNames);
    }
}
