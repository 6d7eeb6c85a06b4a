using BrameLor.Application.Communication.Common;
using MediatR;

namespace BrameLor.Application.Communication.Queries.GetChatByEntity;

/// <summary>
/// Запрос чата по типу и ID сущности (для обратной связи Entity ↔ Chat)
/// </summary>
public record GetChatByEntityQuery : IRequest<ChatDto?>
{
    /// <summary>
    /// Compared exactly against the stored chat Type, so "Project" must match case and spelling to
    /// take the permission path.
    /// </summary>
    public required string EntityType { get; init; }
    public required Guid EntityId { get; init; }
}
