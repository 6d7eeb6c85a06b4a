/*
 * A MediatR request with no response value, carrying a chat id and a user id, both required.
 */
using MediatR;

namespace BrameLor.Application.Communication.Commands.RemoveChatMember;

public record RemoveChatMemberCommand : IRequest
{
    public required Guid ChatId { get; init; }
    public required long UserId { get; init; }
}
