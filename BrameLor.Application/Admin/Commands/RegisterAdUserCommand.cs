/*
 * Request to register a directory user, answered with the new user's id.
 */
namespace BrameLor.Application.Admin.Commands;
using BrameLor.Application.Admin.Common;
using MediatR;

public record RegisterAdUserCommand : IRequest<long>
{
    public required RegisterAdUserDto User { get; init; }
}
