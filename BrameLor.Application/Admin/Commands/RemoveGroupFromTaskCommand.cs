namespace BrameLor.Application.Admin.Commands;

using MediatR;

/// <summary>
/// Команда для удаления группы пользователей из задачи
/// </summary>
public record RemoveGroupFromTaskCommand : IRequest
{
    /// <summary>
    /// Идентификатор задачи
    /// </summary>
    public required Guid TaskId { get; init; }
    
    /// <summary>
    /// Идентификатор группы пользователей
    /// </summary>
    public required Guid GroupId { get; init; }
}
