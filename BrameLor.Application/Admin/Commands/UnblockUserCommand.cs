/*
 * Reactivates a blocked user account, using a record that carries only the target user id, plus
 * its handler. The handler applies the same guard chain as the password change: an identified
 * caller, protection of user 1, and the role hierarchy of the target. Each guard throws before any
 * write. A licence seat check runs only when the account is currently inactive, after which
 * IsActive is set, saved, audited and logged.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Licensing;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Admin.Commands;

public record UnblockUserCommand : IRequest
{
    public long UserId { get; init; }
}

public class UnblockUserCommandHandler : IRequestHandler<UnblockUserCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IAuditLogService _auditLogService;
    private readonly ILogger<UnblockUserCommandHandler> _logger;
    private readonly ILicenseSeatGuard _licenseSeatGuard;

    public UnblockUserCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IAuditLogService auditLogService,
        ILogger<UnblockUserCommandHandler> logger,
        ILicenseSeatGuard licenseSeatGuard)
    {
        _context = context;
        _currentUserService = currentUserService;
        _auditLogService = auditLogService;
        _logger = logger;
        _licenseSeatGuard = licenseSeatGuard;
    }

    public async Task Handle(UnblockUserCommand request, CancellationToken cancellationToken)
    {
        long? currentUserId = _currentUserService.UserId;
        if (currentUserId == null) throw new ForbiddenAccessException("Доступ запрещен.");

        // 🔑 ЗАПРЕТ: нельзя трогать главного администратора (ID: 1), если это не он сам
        if (request.UserId == 1 && currentUserId != 1)
        {
            throw new ForbiddenAccessException("Разблокировать Главного Администратора (ID: 1) может только он сам.");
        }

        var user = await _context.Users
            .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);
        
        if (user == null) throw new NotFoundException(nameof(User), request.UserId);

        // Проверка иерархии ролей
        var targetRoles = await _context.UserRoles
            .Where(ur => ur.UserId == user.Id)
            .Join(_context.Roles, ur => ur.RoleId, r => r.Id, (_, r) => r.Name)
            .ToListAsync(cancellationToken);
            
        // Role names are compared ignoring case. The Админ rule accepts only caller 1, while the
        // Директор rule below also accepts any caller holding Админ.
        bool isTargetAdmin = targetRoles.Any(r => r.Equals("Админ", StringComparison.OrdinalIgnoreCase));
        bool isTargetDirector = targetRoles.Any(r => r.Equals("Директор", StringComparison.OrdinalIgnoreCase));

        // Запрет на разблокировку Админа кем угодно, кроме самого главного админа (ID: 1)
        if (isTargetAdmin && currentUserId != 1)
        {
            throw new ForbiddenAccessException("Разблокировать пользователя с ролью 'Админ' может только Главный Администратор (ID: 1).");
        }

        // Запрет на разблокировку Директора кем угодно, кроме Админов
        var currentUserRoles = _currentUserService.UserRoles ?? System.Array.Empty<string>();
        bool isCurrentAdmin = currentUserId == 1 || currentUserRoles.Any(r => r.Equals("Админ", StringComparison.OrdinalIgnoreCase));
        
        if (isTargetDirector && !isCurrentAdmin)
        {
            throw new ForbiddenAccessException("Разблокировать пользователя с ролью 'Директор' может только Админ.");
        }

        // The seat check runs only on an inactive-to-active change, so unblocking an already
        // active user skips it. If the guard throws, IsActive is left unchanged and nothing is
        // saved.
        if (!user.IsActive)
            await _licenseSeatGuard.EnsureCanAddActiveUserAsync(cancellationToken);

        // This is set unconditionally, so an already active user is saved again and still gets an
        // audit entry and log line.
        user.IsActive = true;
        await _context.SaveChangesAsync(cancellationToken);

        // currentUserId was checked non-null at the top, which is why the null-forgiving Value
        // access holds here.
        await _auditLogService.LogAsync(
            currentUserId!.Value,
            "UnblockUser",
            "User",
            user.Id.ToString(),
            $"User {user.Email} unblocked by admin",
            cancellationToken: cancellationToken);

        _logger.LogWarning("✅ Пользователь {Email} разблокирован администратором {AdminId}", user.Email, currentUserId.Value);
    }
}
