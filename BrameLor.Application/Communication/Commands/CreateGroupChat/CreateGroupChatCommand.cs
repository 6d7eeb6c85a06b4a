using BrameLor.Application.Communication.Common;
using MediatR;

namespace BrameLor.Application.Communication.Commands.CreateGroupChat;

/// <summary>
/// Команда создания группового чата с несколькими участниками.
/// Создает чат и добавляет всех участников из списка.
/// </summary>
public record CreateGroupChatCommand : IRequest<ChatDto>
{
    /// <summary>
    /// Название группового чата
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Список ID пользователей-участников для добавления в чат.
    /// Создатель чата автоматически добавляется в участники.
    /// </summary>
    public required List<long> MemberUserIds { get; init; }

    /// <summary>
    /// Тип связанной сущности (опционально), учитывается только при заданном ID связанной сущности
    /// </summary>
    public string? RelatedEntityType { get; init; }

    /// <summary>
    /// ID связанной сущности (опционально)
    /// </summary>
    public Guid? RelatedEntityId { get; init; }
}
