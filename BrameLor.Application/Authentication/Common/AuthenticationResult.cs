namespace BrameLor.Application.Authentication.Common;

/// <summary>
/// Результат аутентификации пользователя
/// </summary>
public class AuthenticationResult
{
    /// <summary>
    /// Идентификатор пользователя
    /// </summary>
    public long UserId { get; init; }

    /// <summary>
    /// JWT токен доступа
    /// </summary>
    public required string AccessToken { get; init; }

    /// <summary>
    /// Одноразовый тикет для SignalR
    /// </summary>
    public required string OfflineTicket { get; init; }
}
