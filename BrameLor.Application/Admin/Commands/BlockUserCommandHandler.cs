/*
 * Deactivates a user account by setting IsActive to false, after checks on both the caller and the
 * target. The checks that need no query come first: the caller must be known and may not target
 * themselves or user 1. Then the target must exist, and its role names are read through a join to
 * Roles. An «Админ» target may be blocked only by caller 1, and a «Директор» target only by an
 * admin caller. After that the flag is saved, audited under the caller's ID and logged as a
 * warning.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrameLor.Application.Admin.Commands;

public class BlockUserCommandHandler : IRequestHandler<BlockUserCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IAuditLogService _auditLogService;
    private readonly ILogger<BlockUserCommandHandler> _logger;

    public BlockUserCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IAuditLogService auditLogService,
        ILogger<BlockUserCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _auditLogService = auditLogService;
        _logger = logger;
    }

    public async System.Threading.Tasks.Task Handle(BlockUserCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId;
        if (currentUserId == null)
        {
            throw new ForbiddenAccessException("Доступ запрещен.");
        }

        if (currentUserId.Value == request.UserId)
        {
            // Self-blocking raises InvalidOperationException, not ForbiddenAccessException, so
            // exception handling upstream sees a different type here.
            throw new System.InvalidOperationException("Вы не можете заблокировать самого себя.");
        }

        if (request.UserId == 1L)
        {
            throw new ForbiddenAccessException("Блокировать Главного Администратора (ID: 1) запрещено.");
        }

        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);
        if (user == null)
        {
            throw new NotFoundException("User", request.UserId);
        }

        // The join turns the target's UserRole rows into role names, which are compared
        // case-insensitively below.
        var targetUserRoles = await _context.UserRoles
            .Where(ur => ur.UserId == user.Id)
            .Join(_context.Roles, ur => ur.RoleId, r => r.Id, (ur, r) => r.Name)
            .ToListAsync(cancellationToken);

        bool targetIsAdmin = targetUserRoles.Any(r => r.Equals("Админ", StringComparison.OrdinalIgnoreCase));
        bool targetIsDirector = targetUserRoles.Any(r => r.Equals("Директор", StringComparison.OrdinalIgnoreCase));

        // Проверки безопасности
        if (targetIsAdmin && currentUserId.Value != 1L)
        {
            throw new ForbiddenAccessException("Блокировать пользователя с ролью 'Админ' может только Главный Администратор (ID: 1).");
        }

        var currentRoles = _currentUserService.UserRoles ?? Array.Empty<string>();
        // Example: caller 7 whose role claims are ["админ"] counts as admin and may block a
        // director, but not an admin, because the check above requires caller 1.
        bool isAdmin = currentUserId.Value == 1L || currentRoles.Any(r => r.Equals("Админ", StringComparison.OrdinalIgnoreCase));

        if (targetIsDirector && !isAdmin)
        {
            throw new ForbiddenAccessException("Блокировать пользователя с ролью 'Директор' может только Админ.");
        }

        // The user was loaded with tracking, so this change is written by the SaveChangesAsync
        // that follows. The row itself is kept, not deleted.
        user.IsActive = false;
        await _context.SaveChangesAsync(cancellationToken);

        await _auditLogService.LogAsync(
            currentUserId.Value,
            "BlockUser",
            "User",
            user.Id.ToString(),
            $"User {user.Email} blocked by admin",
            null,
            cancellationToken);

        _logger.LogWarning("⚠️ Пользователь {Email} заблокирован администратором {AdminId}", user.Email, currentUserId);
    }
}
