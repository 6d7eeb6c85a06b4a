namespace BrameLor.Application.Admin.Commands;

using MediatR;

/// <summary>
/// Команда для удаления группы пользователей из проекта
/// </summary>
public record RemoveGroupFromProjectCommand : IRequest
{
    /// <summary>
    /// Идентификатор проекта
    /// </summary>
    public required Guid ProjectId { get; init; }
    
    /// <summary>
    /// Идентификатор группы пользователей
    /// </summary>
    public required Guid GroupId { get; init; }
}
