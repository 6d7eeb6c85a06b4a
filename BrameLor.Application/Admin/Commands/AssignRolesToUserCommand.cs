/*
 * Request to replace the roles of user UserId with exactly the listed RoleIds.
 */
using MediatR;
using System.Collections.Generic;

namespace BrameLor.Application.Admin.Commands;

public record AssignRolesToUserCommand : IRequest
{
    public long UserId { get; init; }
    public List<int> RoleIds { get; init; } = new();
}
