/*
 * Request to grant a user group access to a project under a given role id.
 */
using MediatR;

namespace BrameLor.Application.Admin.Commands;

public record AssignGroupToProjectCommand : IRequest
{
    public required Guid ProjectId { get; init; }
    public required Guid GroupId { get; init; }
    public required int RoleId { get; init; }
}
