/*
 * Authenticates a username and password and returns JWT tokens for the matching user row. A user
 * found by case-insensitive email match whose UserSource is "local" is checked against its stored
 * password hash. Anyone else is authenticated against Active Directory and synced into Users by
 * AdGuid; when the row is absent, it is created after a license seat check and given the default
 * AD role. Both paths end with the active-flag check and a reload of the user with roles for token
 * generation.
 */
using BrameLor.Application.Authentication.Common;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using BrameLor.Domain.Entities;
using Microsoft.Extensions.Logging;
using System.Security.Authentication;
using BrameLor.Application.Licensing;

namespace BrameLor.Application.Authentication.Commands;

public class LoginCommandHandler : IRequestHandler<LoginCommand, AuthenticationResult>
{
    private readonly IAdAuthenticationService _adAuthenticationService;
    private readonly IApplicationDbContext _dbContext;
    private readonly IJwtTokenGenerator _jwtTokenGenerator;
    private readonly IPasswordHasher<User> _passwordHasher;
    private readonly ILogger<LoginCommandHandler> _logger;
    private readonly ILicenseSeatGuard _licenseSeatGuard;

    public LoginCommandHandler(
        IAdAuthenticationService adAuthenticationService,
        IApplicationDbContext dbContext,
        IJwtTokenGenerator jwtTokenGenerator,
        IPasswordHasher<User> passwordHasher,
        ILogger<LoginCommandHandler> logger,
        ILicenseSeatGuard licenseSeatGuard)
    {
        _adAuthenticationService = adAuthenticationService;
        _dbContext = dbContext;
        _jwtTokenGenerator = jwtTokenGenerator;
        _passwordHasher = passwordHasher;
        _logger = logger;
        _licenseSeatGuard = licenseSeatGuard;
    }

    public async Task<AuthenticationResult> Handle(LoginCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Попытка входа пользователя {Username}", request.Username);

        // Наша основная задача - найти этого пользователя в локальной БД.
        var user = await _dbContext.Users
            .Include(u => u.UserRoles)
            .ThenInclude(ur => ur.Role)
            .FirstOrDefaultAsync(u => u.Email.ToLower() == request.Username.ToLower(), cancellationToken);

        // 1. Проверяем, что мы нашли пользователя и что его источник данных - "local".
        if (user is not null && user.UserSource == "local")
        {
            _logger.LogInformation("Пользователь {Username} найден в локальной БД. Проверка пароля...", request.Username);
            
            // 2. Проверяем ВАШ хэш. Если он не совпал, мы не идем в AD.
            var verificationResult = _passwordHasher.VerifyHashedPassword(user, user.PasswordHash!, request.Password);

            _logger.LogWarning("Результат проверки пароля для {Username}: {Result}", request.Username, verificationResult);

            // Only Failed rejects the login. SuccessRehashNeeded passes the same way as Success,
            // and the stored hash is left unchanged.
            if (verificationResult == PasswordVerificationResult.Failed)
            {
                _logger.LogWarning("Проверка пароля для {Username} не удалась. Выбрасывается AuthenticationException.", request.Username);
                throw new AuthenticationException("Неверное имя пользователя или пароль.");
            }
        }
        else
        {
            // This branch runs when there is no email match, or when the matched row's UserSource
            // is anything other than "local". A local user with a wrong password never gets here,
            // because the exception above ends the request.
            _logger.LogInformation("Пользователь {Username} не найден локально или является пользователем AD. Аутентификация через AD...", request.Username);

            var adUser = await _adAuthenticationService.AuthenticateAsync(request.Username, request.Password);
            if (adUser is null)
            {
                _logger.LogWarning("Аутентификация в AD для {Username} не удалась. Выбрасывается AuthenticationException.", request.Username);
                throw new AuthenticationException("Неверное имя пользователя или пароль.");
            }

            _logger.LogInformation("Аутентификация в AD для {Username} прошла успешно. Синхронизация данных пользователя...", request.Username);
            
            // The AD result is matched by AdGuid rather than by the typed username, so user is
            // replaced here. A row found by email earlier but holding a different AdGuid is not
            // reused.
            user = await _dbContext.Users.FirstOrDefaultAsync(u => u.AdGuid == adUser.AdGuid, cancellationToken);
            if (user is null)
            {
                // The license seat check runs only before a new row is created. Syncing an
                // existing AD user does not call it.
                await _licenseSeatGuard.EnsureCanAddActiveUserAsync(cancellationToken);

                user = new User
                {
                    AdGuid = adUser.AdGuid,
                    Email = adUser.Email,
                    FullName = adUser.FullName,
                    UserSource = "ad",
                    IsActive = true
                };
                
                await _dbContext.Users.AddAsync(user, cancellationToken);
                // The new user is saved in its own SaveChanges call before the default role is
                // looked up. If that role is missing and the exception below is thrown, the user
                // row stays saved without a role.
                await _dbContext.SaveChangesAsync(cancellationToken);

                // The default role is found by exact name, so without a role of that name every
                // first-time AD login ends in InvalidOperationException.
                var defaultRole = await _dbContext.Roles.FirstOrDefaultAsync(r => r.Name == "Пользователь АД", cancellationToken);
                if (defaultRole is not null)
                {
                    var userRole = new UserRole { UserId = user.Id, RoleId = defaultRole.Id };
                    await _dbContext.UserRoles.AddAsync(userRole, cancellationToken);
                    await _dbContext.SaveChangesAsync(cancellationToken);
                }
                else
                {
                     _logger.LogError("Не удалось найти роль по умолчанию 'Пользователь АД' при создании нового пользователя AD {Username}.", request.Username);
                     throw new InvalidOperationException("Роль по умолчанию для пользователей AD не найдена.");
                }
            }
            else
            {
                // On each successful login, an existing AD user has FullName and Email overwritten
                // from AD. UserSource and IsActive are left as stored.
                user.FullName = adUser.FullName;
                user.Email = adUser.Email;
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
        }
        
        if (user is null)
        {
             _logger.LogError("Объект пользователя равен null после всех проверок аутентификации для {Username}. Этого не должно было произойти.", request.Username);
             throw new AuthenticationException("Не удалось определить пользователя.");
        }

        // This check runs after the AD sync, so a deactivated AD user still has name and email
        // refreshed before being rejected. Newly created users pass because IsActive is set to
        // true.
        if (!user.IsActive)
        {
             _logger.LogWarning("Учетная запись пользователя {Username} неактивна. Доступ запрещен.", request.Username);
            throw new AuthenticationException("Учетная запись пользователя деактивирована.");
        }

         _logger.LogInformation("Аутентификация для {Username} прошла успешно. Генерация токенов...", request.Username);

        // The user is reloaded with UserRoles and Role because the AdGuid lookup did not include
        // them. The token generator receives this loaded entity.
        var fullUser = await _dbContext.Users
            .Include(u => u.UserRoles)
            .ThenInclude(ur => ur.Role)
            .FirstAsync(u => u.Id == user.Id, cancellationToken);

        return _jwtTokenGenerator.GenerateTokens(fullUser);
    }
}
