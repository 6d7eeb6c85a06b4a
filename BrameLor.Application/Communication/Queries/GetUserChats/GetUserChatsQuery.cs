/*
 * A MediatR request whose handler returns a list of ChatDto, carrying two optional, nullable
 * criteria.
 */
using MediatR;
using BrameLor.Application.Communication.Common;

namespace BrameLor.Application.Communication.Queries.GetUserChats;

public record GetUserChatsQuery : IRequest<List<ChatDto>>
{
    public string? ChatType { get; init; }
    public Guid? RelatedEntityId { get; init; }
}
