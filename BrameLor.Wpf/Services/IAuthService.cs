using BrameLor.Application.Authentication.Common;
namespace BrameLor.Wpf.Services;

/// <summary>
/// LastLoginFailureUserMessage is only meaningful after a failed LoginAsync.
/// </summary>
public interface IAuthService
{
    /// <summary>Текст для пользователя после <see cref="AuthenticationResult.IsSuccess"/> == false (напр. сервер по SignalR).</summary>
    string? LastLoginFailureUserMessage { get; }
    Task<AuthenticationResult> LoginAsync(string email, string password);
    Task<bool> ValidateTokenAsync();
    void SetAccessToken(string token);
    void Logout();
}
