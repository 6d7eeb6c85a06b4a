/*
 * Request to set a new password for a user, by id.
 */
namespace BrameLor.Application.Admin.Commands;

using MediatR;

public record SetLocalUserPasswordCommand : IRequest
{
    public long UserId { get; init; }
    public required string NewPassword { get; init; }
}
