/*
 * Exposes the signed-in user's identity to the application layer by reading claims straight out of
 * the access token held by the token service. Every property fetches the token anew, checks that
 * it is a readable JWT, decodes it and picks the claims it needs. Nothing is cached, so each value
 * reflects whatever token is stored at the moment of reading. A missing token, an unreadable
 * format, an absent claim or a thrown exception yields null rather than an error. FullName is the
 * only property that calls another one, falling back to UserName.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using BrameLor.Application.Common.Interfaces;
using Microsoft.Extensions.Logging;
using BrameLor.Wpf.Services;

namespace BrameLor.Wpf.Services
{
    /// <summary>
    /// Реализация ICurrentUserService для WPF клиента.
    /// ARCHITECTURE: Desktop клиент = аутентификация только через JWT токены.
    /// Данные пользователя извлекаются из claims текущего accessToken.
    /// </summary>
    public class WpfCurrentUserService : ICurrentUserService
    {
        /// <summary>
        /// Sole source of the access token; every property getter queries it on each read instead
        /// of keeping a copy.
        /// </summary>
        private readonly ITokenService _tokenService;
        private readonly ILogger<WpfCurrentUserService> _logger;

        /// <summary>
        /// Конструктор WpfCurrentUserService
        /// </summary>
        /// <param name="tokenService">Сервис для работы с токенами</param>
        /// <param name="logger">Логгер для диагностики</param>
        public WpfCurrentUserService(
            ITokenService tokenService,
            ILogger<WpfCurrentUserService> logger)
        {
            _tokenService = tokenService;
            _logger = logger;
        }

        /// <summary>
        /// Получить ID текущего пользователя из claim 'sub' accessToken.
        /// </summary>
        public long? UserId
        {
            // Resolves the numeric user id from the first 'sub' claim. Each failure step logs and
            // returns null, so callers should treat null as "not authenticated or unusable token".
            get
            {
                try
                {
                    // Re-read on every access, so a token replaced after login or refresh is
                    // picked up without restarting the service.
                    var accessToken = _tokenService.GetAccessToken();
                    if (string.IsNullOrEmpty(accessToken))
                    {
                        _logger.LogDebug("WpfCurrentUserService: Токен отсутствует, пользователь не аутентифицирован");
                        return null;
                    }

                    // CanReadToken guards ReadJwtToken: a string that is not in JWT form returns
                    // null here instead of throwing.
                    var handler = new JwtSecurityTokenHandler();
                    if (!handler.CanReadToken(accessToken))
                    {
                        _logger.LogWarning("WpfCurrentUserService: Невалидный формат JWT токена");
                        return null;
                    }

                    var token = handler.ReadJwtToken(accessToken);
                    // Claims are searched in token order and only the first matching one is used.
                    var claim = token.Claims.FirstOrDefault(c => 
                        c.Type == JwtRegisteredClaimNames.Sub || 
                        c.Type == "sub");
                    
                    if (claim == null)
                    {
                        _logger.LogWarning("WpfCurrentUserService: Claim 'sub' не найден в JWT токене");
                        return null;
                    }

                    // TryParse keeps bad values from throwing: "42" gives 42, while "abc" or a
                    // number beyond long's range gives null after the warning below.
                    if (long.TryParse(claim.Value, out var userId))
                    {
                        _logger.LogDebug("WpfCurrentUserService: UserId успешно извлечен из токена: {UserId}", userId);
                        return userId;
                    }

                    _logger.LogWarning("WpfCurrentUserService: Не удалось распарсить UserId из claim 'sub': {SubValue}", claim.Value);
                    return null;
                }
                catch (Exception ex)
                {
                    // Catching every exception keeps this getter from ever throwing, so UI
                    // bindings and callers only see null on failure.
                    _logger.LogError(ex, "WpfCurrentUserService: Ошибка при извлечении UserId из JWT токена");
                    return null;
                }
            }
        }

        /// <summary>
        /// Получить имя пользователя из JWT токена
        /// </summary>
        public string? UserName
        {
            get
            {
                try
                {
                    var accessToken = _tokenService.GetAccessToken();
                    if (string.IsNullOrEmpty(accessToken))
                    {
                        _logger.LogDebug("WpfCurrentUserService: Токен отсутствует, UserName недоступен");
                        return null;
                    }

                    var handler = new JwtSecurityTokenHandler();
                    if (!handler.CanReadToken(accessToken))
                    {
                        _logger.LogWarning("WpfCurrentUserService: Невалидный формат JWT токена для UserName");
                        return null;
                    }

                    var token = handler.ReadJwtToken(accessToken);
                    // The first claim matching any of the three email claim types is taken, in the
                    // order the claims appear in the token.
                    var claim = token.Claims.FirstOrDefault(c => 
                        c.Type == "email" || 
                        c.Type == JwtRegisteredClaimNames.Email ||
                        c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress");
                    
                    if (claim == null)
                    {
                        _logger.LogDebug("WpfCurrentUserService: Claim 'email' не найден в JWT токене");
                        return null;
                    }

                    // Извлекаем username из email (часть до @) или используем полный email
                    var email = claim.Value;
                    // A whitespace-only email is treated like a missing claim.
                    if (string.IsNullOrWhiteSpace(email))
                    {
                        _logger.LogDebug("WpfCurrentUserService: Email пустой");
                        return null;
                    }
                    
                    // The part before the first '@' becomes the user name. For example,
                    // "user@host" gives "user".
                    var atIndex = email.IndexOf('@');
                    // Requiring atIndex > 0 means "@host" (index 0) and strings with no '@' (index
                    // -1) skip trimming. Both fall through to return the whole email.
                    if (atIndex > 0)
                    {
                        var username = email.Substring(0, atIndex);
                        _logger.LogDebug("WpfCurrentUserService: UserName успешно извлечен: '{UserName}' из email '{Email}'", username, email);
                        return username;
                    }
                    
                    _logger.LogWarning("WpfCurrentUserService: Некорректный формат email (нет @): {Email}", email);
                    return email;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "WpfCurrentUserService: Ошибка при извлечении UserName из JWT токена");
                    return null;
                }
            }
        }

        /// <summary>
        /// Получить роли текущего пользователя из JWT токена
        /// </summary>
        public IReadOnlyList<string>? UserRoles
        {
            // Unlike UserId and UserName, the early exits for a missing or unreadable token return
            // null without logging.
            get
            {
                try
                {
                    var accessToken = _tokenService.GetAccessToken();
                    if (string.IsNullOrEmpty(accessToken))
                        return null;

                    var handler = new JwtSecurityTokenHandler();
                    if (!handler.CanReadToken(accessToken))
                        return null;

                    var token = handler.ReadJwtToken(accessToken);
                    // Every claim of either role type is collected, in token order; duplicates are
                    // kept as they appear.
                    var roleClaims = token.Claims
                        .Where(c => c.Type == "role" ||
                                   c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/role")
                        .Select(c => c.Value)
                        .ToList();

                    _logger.LogDebug("WpfCurrentUserService: Извлечено {Count} ролей из JWT токена", roleClaims.Count);
                    // An empty list is turned into null, so callers get the same null for "no
                    // roles" as for "no token".
                    return roleClaims.Any() ? roleClaims.AsReadOnly() : null;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "WpfCurrentUserService: Ошибка при извлечении ролей из JWT токена");
                    return null;
                }
            }
        }

        /// <summary>
        /// Получить email пользователя из JWT токена
        /// </summary>
        public string? UserEmail
        {
            get
            {
                try
                {
                    var accessToken = _tokenService.GetAccessToken();
                    if (string.IsNullOrEmpty(accessToken))
                        return null;

                    var handler = new JwtSecurityTokenHandler();
                    if (!handler.CanReadToken(accessToken))
                        return null;

                    var token = handler.ReadJwtToken(accessToken);
                    var emailClaim = token.Claims.FirstOrDefault(c => 
                        c.Type == "email" || 
                        c.Type == JwtRegisteredClaimNames.Email ||
                        c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress");

                    // Returns the full claim value untrimmed, which may be empty. Only UserName
                    // shortens it to the part before '@'.
                    return emailClaim?.Value;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "WpfCurrentUserService: Ошибка при извлечении email из JWT токена");
                    return null;
                }
            }
        }

        /// <summary>
        /// Получить полное имя пользователя из JWT токена
        /// </summary>
        public string? FullName
        {
            get
            {
                try
                {
                    var accessToken = _tokenService.GetAccessToken();
                    if (string.IsNullOrEmpty(accessToken))
                        return null;

                    var handler = new JwtSecurityTokenHandler();
                    if (!handler.CanReadToken(accessToken))
                        return null;

                    var token = handler.ReadJwtToken(accessToken);
                    var nameClaim = token.Claims.FirstOrDefault(c => 
                        c.Type == "name" || 
                        c.Type == JwtRegisteredClaimNames.Name ||
                        c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name");

                    // A non-blank 'name' claim wins outright; the given and family name claims are
                    // only consulted when it is absent or blank.
                    if (nameClaim != null && !string.IsNullOrWhiteSpace(nameClaim.Value))
                        return nameClaim.Value;

                    // Пробуем извлечь имя из given_name и family_name
                    var givenNameClaim = token.Claims.FirstOrDefault(c => c.Type == "given_name" || c.Type == JwtRegisteredClaimNames.GivenName);
                    var familyNameClaim = token.Claims.FirstOrDefault(c => c.Type == "family_name" || c.Type == JwtRegisteredClaimNames.FamilyName);
                    
                    // Missing parts interpolate as empty strings and Trim removes the leftover
                    // space. For example, given "Ivan" with no family name gives "Ivan ", trimmed
                    // to "Ivan"; with neither claim the result is "".
                    var fullName = $"{givenNameClaim?.Value} {familyNameClaim?.Value}".Trim();
                    // On an empty result the fallback reads the token a second time through
                    // UserName, so it can return the email's local part, the whole email or null.
                    return string.IsNullOrWhiteSpace(fullName) ? UserName : fullName;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "WpfCurrentUserService: Ошибка при извлечении FullName из JWT токена");
                    return null;
                }
            }
        }
    }
}
