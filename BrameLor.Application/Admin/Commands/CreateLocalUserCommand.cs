using BrameLor.Application.Admin.Common;
using MediatR;

namespace BrameLor.Application.Admin.Commands;

/// <summary>
/// Команда для создания локального пользователя с валидацией через FluentValidation.
/// </summary>
public record CreateLocalUserCommand : IRequest<long>
{
    /// <summary>
    /// required makes the compiler reject a command built without User.
    /// </summary>
    public required CreateLocalUserDto User { get; init; }
}
