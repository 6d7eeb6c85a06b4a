/*
 * Signs in a Windows-authenticated user without a password. The Windows identity name is resolved
 * to an AD user, which is linked to a row in Users by AdGuid, else by case-insensitive email; if
 * neither matches, a row is created after a seat check and given the default AD role. Linked rows
 * are refreshed from AD, and an active user is reloaded with roles and turned into JWT tokens.
 */
using BrameLor.Application.Authentication.Common;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Licensing;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Authentication;

namespace BrameLor.Application.Authentication.Commands;

/// <summary>
/// Windows SSO (IIS InProcess + Negotiate): тот же container/email из AD, локальный пароль не проверяется.
/// </summary>
public sealed class LoginSsoCommandHandler : IRequestHandler<LoginSsoCommand, AuthenticationResult>
{
    private readonly IAdUserLookupService _adUserLookupService;
    private readonly IApplicationDbContext _dbContext;
    private readonly IJwtTokenGenerator _jwtTokenGenerator;
    private readonly ILogger<LoginSsoCommandHandler> _logger;
    private readonly ILicenseSeatGuard _licenseSeatGuard;

    public LoginSsoCommandHandler(
        IAdUserLookupService adUserLookupService,
        IApplicationDbContext dbContext,
        IJwtTokenGenerator jwtTokenGenerator,
        ILogger<LoginSsoCommandHandler> logger,
        ILicenseSeatGuard licenseSeatGuard)
    {
        _adUserLookupService = adUserLookupService;
        _dbContext = dbContext;
        _jwtTokenGenerator = jwtTokenGenerator;
        _logger = logger;
        _licenseSeatGuard = licenseSeatGuard;
    }

    public async Task<AuthenticationResult> Handle(LoginSsoCommand request, CancellationToken cancellationToken)
    {
        // Null, empty and whitespace-only names are rejected before any AD lookup.
        if (string.IsNullOrWhiteSpace(request.WindowsIdentityName))
        {
            throw new AuthenticationException("Не удалось определить пользователя Windows для SSO.");
        }

        _logger.LogInformation("SSO: попытка входа для WindowsIdentity={Identity}", request.WindowsIdentityName);

        var adUser = await _adUserLookupService.FindByWindowsIdentityAsync(request.WindowsIdentityName);
        if (adUser is null)
        {
            throw new AuthenticationException("Пользователь не найден в Active Directory (SSO).");
        }

        // The trimmed email is used both for matching and for the stored value, so surrounding
        // spaces from AD never reach the Users table.
        var normalizedEmail = adUser.Email.Trim();

        // Сначала связка по adGuid. Дальше по email: иначе UQ(email) ломает создание, если user уже есть с тем же адресом (часто пустой adGuid у импорта/локального).
        var user = await _dbContext.Users.FirstOrDefaultAsync(u => u.AdGuid == adUser.AdGuid, cancellationToken);
        if (user is null)
        {
            var byEmail = await _dbContext.Users.FirstOrDefaultAsync(
                u => u.Email.ToLower() == normalizedEmail.ToLower(),
                cancellationToken);

            // An email match is taken over as an AD account: AdGuid and UserSource are overwritten
            // and PasswordHash is cleared. From then on, the password login handler sends this
            // user to AD instead of the local hash check. No seat check runs here, since the row
            // already exists.
            if (byEmail is not null)
            {
                user = byEmail;
                user.AdGuid = adUser.AdGuid;
                user.UserSource = "ad";
                user.PasswordHash = null;
                user.FullName = adUser.FullName;
                user.Email = normalizedEmail;
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
            else
            {
                await _licenseSeatGuard.EnsureCanAddActiveUserAsync(cancellationToken);

                user = new User
                {
                    AdGuid = adUser.AdGuid,
                    Email = normalizedEmail,
                    FullName = adUser.FullName,
                    UserSource = "ad",
                    IsActive = true
                };

                await _dbContext.Users.AddAsync(user, cancellationToken);
                await _dbContext.SaveChangesAsync(cancellationToken);

                // The new user is saved before the role lookup. If the default role is missing,
                // the exception leaves that user row saved without a role.
                var defaultRole = await _dbContext.Roles.FirstOrDefaultAsync(r => r.Name == "Пользователь АД", cancellationToken);
                if (defaultRole is null)
                {
                    _logger.LogError("SSO: не найдена роль по умолчанию 'Пользователь АД'.");
                    throw new InvalidOperationException("Роль по умолчанию для пользователей AD не найдена.");
                }

                await _dbContext.UserRoles.AddAsync(new UserRole { UserId = user.Id, RoleId = defaultRole.Id }, cancellationToken);
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
        }
        else
        {
            // For a match by AdGuid, only FullName and Email are refreshed; UserSource and
            // PasswordHash keep their stored values.
            user.FullName = adUser.FullName;
            user.Email = normalizedEmail;
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        // This check runs after the sync saves, so a deactivated account's data is still updated
        // before it is rejected.
        if (!user.IsActive)
        {
            throw new AuthenticationException("Учетная запись пользователя деактивирована.");
        }

        // The user is reloaded with roles because none of the lookups above include UserRoles.
        var fullUser = await _dbContext.Users
            .Include(u => u.UserRoles)
            .ThenInclude(ur => ur.Role)
            .FirstAsync(u => u.Id == user.Id, cancellationToken);

        return _jwtTokenGenerator.GenerateTokens(fullUser);
    }
}
