namespace BrameLor.Application.Admin.Commands;

using MediatR;

/// <summary>
/// Команда для удаления пользователя из группы
/// </summary>
public record RemoveUserFromGroupCommand : IRequest
{
    /// <summary>
    /// Идентификатор группы пользователей
    /// </summary>
    public required Guid GroupId { get; init; }
    
    /// <summary>
    /// Идентификатор пользователя для удаления
    /// </summary>
    public required long UserId { get; init; }
}
