using MediatR;
using BrameLor.Application.Authentication.Common;

namespace BrameLor.Application.Authentication.Commands;

/// <summary>
/// Команда для аутентификации пользователя
/// </summary>
/// <param name="Username">Имя пользователя</param>
/// <param name="Password">Пароль</param>
public record LoginCommand(string Username, string Password) : IRequest<AuthenticationResult>;
