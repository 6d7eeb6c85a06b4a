using BrameLor.Application.Communication.Common;
using MediatR;

namespace BrameLor.Application.Communication.Queries.GetChatMessages;

/// <summary>
/// Запрос истории сообщений чата (с пагинацией)
/// </summary>
public record GetChatMessagesQuery : IRequest<List<MessageDto>>
{
    /// <summary>
    /// Only the ID is required; a missing or unknown chat makes the handler throw NotFoundException
    /// rather than return an empty list.
    /// </summary>
    public required Guid ChatId { get; init; }
    
    /// <summary>
    /// Количество сообщений для возврата (по умолчанию 50)
    /// </summary>
    public int Limit { get; init; } = 50;
    
    /// <summary>
    /// Смещение для пагинации
    /// </summary>
    public int Offset { get; init; } = 0;
    
    /// <summary>
    /// Загрузить сообщения перед определённой датой (для догрузки истории)
    /// </summary>
    public DateTime? BeforeDate { get; init; }
}
