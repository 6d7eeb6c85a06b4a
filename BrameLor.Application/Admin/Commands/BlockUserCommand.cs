/*
 * Request to deactivate the user whose ID is UserId.
 */
using MediatR;

namespace BrameLor.Application.Admin.Commands;

public record BlockUserCommand : IRequest
{
    public long UserId { get; init; }
}
