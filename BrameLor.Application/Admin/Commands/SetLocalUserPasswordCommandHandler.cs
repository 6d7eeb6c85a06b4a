/*
 * Sets a new password on a user account for the signed-in caller, after a chain of checks that
 * each throw and stop the handler before anything is written. The checks run in a fixed order:
 * password length, an identified caller, protection of user 1, the target's role hierarchy, and
 * the account source. Only after all of them pass is the hash stored and the source forced to
 * "local". The changes are then saved, and an audit entry and a warning log are written.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Identity;

namespace BrameLor.Application.Admin.Commands;

public class SetLocalUserPasswordCommandHandler : IRequestHandler<SetLocalUserPasswordCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly IPasswordHasher<User> _passwordHasher;
    private readonly ICurrentUserService _currentUserService;
    private readonly IAuditLogService _auditLogService;
    private readonly ILogger<SetLocalUserPasswordCommandHandler> _logger;

    public SetLocalUserPasswordCommandHandler(
        IApplicationDbContext context,
        IPasswordHasher<User> passwordHasher,
        ICurrentUserService currentUserService,
        IAuditLogService auditLogService,
        ILogger<SetLocalUserPasswordCommandHandler> logger)
    {
        _context = context;
        _passwordHasher = passwordHasher;
        _currentUserService = currentUserService;
        _auditLogService = auditLogService;
        _logger = logger;
    }

    public async Task Handle(SetLocalUserPasswordCommand request, CancellationToken cancellationToken)
    {
        // Rejects null, whitespace-only and short passwords. A 7-character password fails and an
        // 8-character one passes even if it contains spaces, since only the all-whitespace case is
        // caught.
        if (string.IsNullOrWhiteSpace(request.NewPassword) || request.NewPassword.Length < 8)
        {
            throw new System.InvalidOperationException("Новый пароль должен содержать минимум 8 символов.");
        }

        long? currentUserId = _currentUserService.UserId;
        // An unidentified caller gets ForbiddenAccessException before any database query, even
        // when the target id does not exist.
        if (currentUserId == null) throw new ForbiddenAccessException("Доступ запрещен.");

        // 🔑 ЗАПРЕТ: нельзя трогать главного администратора (ID: 1), если это не он сам
        if (request.UserId == 1 && currentUserId != 1)
        {
            throw new ForbiddenAccessException("Изменять данные Главного Администратора (ID: 1) может только он сам.");
        }

        var user = await _context.Users
            .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);
        
        if (user == null) throw new NotFoundException(nameof(User), request.UserId);

        // Проверка иерархии ролей
        var targetRoles = await _context.UserRoles
            .Where(ur => ur.UserId == user.Id)
            .Join(_context.Roles, ur => ur.RoleId, r => r.Id, (_, r) => r.Name)
            .ToListAsync(cancellationToken);
            
        // Role names come from joining the target's UserRoles rows to Roles, and the match ignores
        // case, so "админ" also counts. A user with no roles yields an empty list, and both flags
        // stay false.
        bool isTargetAdmin = targetRoles.Any(r => r.Equals("Админ", StringComparison.OrdinalIgnoreCase));
        bool isTargetDirector = targetRoles.Any(r => r.Equals("Директор", StringComparison.OrdinalIgnoreCase));

        // Запрет на изменение Админа кем угодно, кроме самого главного админа (ID: 1)
        if (isTargetAdmin && currentUserId != 1)
        {
            throw new ForbiddenAccessException("Изменять данные пользователя с ролью 'Админ' может только Главный Администратор (ID: 1).");
        }

        // Запрет на изменение Директора кем угодно, кроме Админов
        var currentUserRoles = _currentUserService.UserRoles ?? System.Array.Empty<string>();
        // User 1 counts as an admin even without the role. The caller's roles come from the
        // current-user service, not from the database, and a null list is treated as empty.
        bool isCurrentAdmin = currentUserId == 1 || currentUserRoles.Any(r => r.Equals("Админ", StringComparison.OrdinalIgnoreCase));
        
        // Example: caller 5 holding only Директор is refused when the target has Директор, while
        // the same caller holding Админ passes.
        if (isTargetDirector && !isCurrentAdmin)
        {
            throw new ForbiddenAccessException("Изменять данные пользователя с ролью 'Директор' может только Админ.");
        }
        
        // Only the exact value "ad" is refused. Any other source, including null, falls through
        // and is rewritten below.
        if (user.UserSource == "ad")
        {
            throw new System.InvalidOperationException("Нельзя изменить пароль для пользователя Active Directory.");
        }

        user.PasswordHash = _passwordHasher.HashPassword(user, request.NewPassword);
        // After a successful call, the stored source is always "local", whatever it was before.
        if (user.UserSource != "local")
        {
            user.UserSource = "local";
        }

        // Hash and source are saved in one call before the audit entry, so if the audit call
        // fails, the new password is already persisted.
        await _context.SaveChangesAsync(cancellationToken);

        long adminId = _currentUserService.UserId.GetValueOrDefault();
        await _auditLogService.LogAsync(
            adminId,
            "SetLocalUserPassword",
            "User",
            user.Id.ToString(),
            $"Password changed for user {user.Email}",
            cancellationToken: cancellationToken);

        // The target id, email and acting admin id are logged, but not the password.
        _logger.LogWarning(
            "🔐 Пароль пользователя {UserId} ({Email}) изменён администратором {AdminId}",
            user.Id,
            user.Email,
            adminId);
    }
}
