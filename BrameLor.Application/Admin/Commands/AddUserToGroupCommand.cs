/*
 * Request to add one user, by numeric id, to a user group.
 */
using MediatR;

namespace BrameLor.Application.Admin.Commands;

public record AddUserToGroupCommand : IRequest
{
    public required Guid GroupId { get; init; }
    public required long UserId { get; init; }
}
