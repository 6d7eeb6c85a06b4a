using BrameLor.Application.Authentication.Common;
using MediatR;

namespace BrameLor.Application.Authentication.Commands;

/// <summary>
/// Вход без пароля: пользователь Windows на сервере (IIS InProcess + Negotiate).
/// </summary>
public sealed record LoginSsoCommand(string WindowsIdentityName) : IRequest<AuthenticationResult>;
