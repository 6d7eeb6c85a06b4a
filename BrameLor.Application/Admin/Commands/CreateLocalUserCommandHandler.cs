/*
 * Creates a local account from an admin request. It trims and checks the name, email and password,
 * and rejects an email another user already holds in any letter case. It then asks the seat guard
 * for room, hashes the password, and checks every role id before the user is added. The user is
 * saved first to get its id, and the role links follow in a second save. The audit entry and log
 * line are written only after both saves succeed, and the new user's id is returned.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using BrameLor.Domain.Entities;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Licensing;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Admin.Common;

namespace BrameLor.Application.Admin.Commands;

public class CreateLocalUserCommandHandler : IRequestHandler<CreateLocalUserCommand, long>
{
    private readonly IApplicationDbContext _context;
    private readonly IAuditLogService _auditLogService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IPasswordHasher<User> _passwordHasher;
    private readonly ILogger<CreateLocalUserCommandHandler> _logger;
    private readonly ILicenseSeatGuard _licenseSeatGuard;

    public CreateLocalUserCommandHandler(
        IApplicationDbContext context,
        IAuditLogService auditLogService,
        ICurrentUserService currentUserService,
        IPasswordHasher<User> passwordHasher,
        ILogger<CreateLocalUserCommandHandler> logger,
        ILicenseSeatGuard licenseSeatGuard)
    {
        _context = context;
        _auditLogService = auditLogService;
        _currentUserService = currentUserService;
        _passwordHasher = passwordHasher;
        _logger = logger;
        _licenseSeatGuard = licenseSeatGuard;
    }

    public async Task<long> Handle(CreateLocalUserCommand request, CancellationToken cancellationToken)
    {
        // Валидация входных данных
        var dto = request.User;

        // A null name or email becomes an empty string, so the checks below reject it with their
        // own messages instead of failing on null. The request's DTO is changed in place, so the
        // trimmed values are the ones stored.
        dto.FullName = dto.FullName?.Trim() ?? string.Empty;
        dto.Email = dto.Email?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(dto.FullName))
        {
            throw new InvalidOperationException("Имя пользователя не может быть пустым.");
        }

        // This is only a loose shape check: at least one '@', and not as the first or last
        // character. For example "a@b" and "a@@b" pass, while "@b" and "a@" fail.
        if (string.IsNullOrWhiteSpace(dto.Email) || !dto.Email.Contains('@') || dto.Email.StartsWith('@') || dto.Email.EndsWith('@'))
        {
            throw new InvalidOperationException("Некорректный формат email.");
        }

        // Length counts UTF-16 characters, and a password of only whitespace is rejected at any
        // length.
        if (string.IsNullOrWhiteSpace(dto.Password) || dto.Password.Length < 8)
        {
            throw new InvalidOperationException("Пароль должен содержать минимум 8 символов.");
        }

        var normalizedEmail = dto.Email.ToLowerInvariant();

        var emailExists = await _context.Users.AnyAsync(u => u.Email.ToLower() == normalizedEmail, cancellationToken);

        if (emailExists)
        {
            throw new InvalidOperationException("Email уже используется другим пользователем.");
        }

        // Проверка лицензионной квоты перед созданием локального пользователя.
        await _licenseSeatGuard.EnsureCanAddActiveUserAsync(cancellationToken);

        // Создание пользователя
        var user = new User
        {
            FullName = dto.FullName,
            Email = dto.Email,
            PasswordHash = null,     // временно
            UserSource = "local",
            IsActive = true,
            IsActivated = true,
            CreatedAt = DateTime.UtcNow
        };

        // The hash is set after construction because the hasher takes the user object itself as an
        // argument.
        user.PasswordHash = _passwordHasher.HashPassword(user, dto.Password);

        // Each id costs one query, and a missing id throws NotFoundException before anything is
        // added to the context. An empty list skips this loop and the role block below, so the
        // user gets no roles.
        foreach (var roleId in dto.RoleIds)
        {
            if (!await _context.Roles.AnyAsync(r => r.Id == roleId, cancellationToken))
            {
                throw new NotFoundException("Role", roleId);
            }
        }

        _context.Users.Add(user);
        // Saving here gives user.Id a value, which the UserRole rows need. Role ids are checked
        // above, so an unknown id stops the call before this user is saved.
        await _context.SaveChangesAsync(cancellationToken);

        // Добавление ролей
        if (dto.RoleIds.Any())
        {
            // Each role id is looked up one by one, and an unknown id throws before the role rows
            // are saved. Duplicate ids in the list are linked once.
            foreach (var roleId in dto.RoleIds.Distinct())
            {
                var role = await _context.Roles
                    .FirstOrDefaultAsync(r => r.Id == roleId, cancellationToken);

                if (role == null)
                {
                    throw new NotFoundException("Role", roleId);
                }

                var userRole = new UserRole
                {
                    UserId = user.Id,
                    RoleId = roleId
                };

                _context.UserRoles.Add(userRole);
            }

            await _context.SaveChangesAsync(cancellationToken);
        }

        // Логирование действия администратора
        var currentUserId = _currentUserService.UserId ?? 0;
        // The actor id falls back to 0 when no current user id is available. A failed role save
        // throws before this point, so it leaves no audit entry.
        await _auditLogService.LogAsync(
            currentUserId,
            "CreateLocalUser",
            "User",
            user.Id.ToString(),
            $"Local user {user.Email} created by admin",
            null,
            cancellationToken);

        _logger.LogInformation(
            "✅ Локальный пользователь {Email} создан администратором {AdminId}",
            user.Email, currentUserId);

        // This is the key assigned by the first SaveChangesAsync.
        return user.Id;
    }
}
