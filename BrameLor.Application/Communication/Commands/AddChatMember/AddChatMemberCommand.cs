using MediatR;

namespace BrameLor.Application.Communication.Commands.AddChatMember;

/// <summary>
/// Команда добавления участника в чат.
/// Только участники чата могут добавлять новых участников.
/// </summary>
public record AddChatMemberCommand : IRequest<Unit>
{
    /// <summary>
    /// ID чата
    /// </summary>
    public required Guid ChatId { get; init; }

    /// <summary>
    /// ID пользователя для добавления
    /// </summary>
    public required long UserId { get; init; }
}
