/*
 * Fetches a user by id together with its role links and maps it to UserWithRolesDto, throwing
 * NotFoundException when no user has that id.
 */
using BrameLor.Application.Admin.Common;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Admin.Queries;

public record GetUserWithRolesQuery : IRequest<UserWithRolesDto>
{
    public long UserId { get; init; }
}

public class GetUserWithRolesQueryHandler : IRequestHandler<GetUserWithRolesQuery, UserWithRolesDto>
{
    private readonly IApplicationDbContext _context;

    public GetUserWithRolesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<UserWithRolesDto> Handle(GetUserWithRolesQuery request, CancellationToken cancellationToken)
    {
        // Role is loaded through UserRoles so that ur.Role.Name below can be read. Without
        // AsNoTracking, the user and its links are tracked by the context.
        var user = await _context.Users
            .Include(u => u.UserRoles)
                .ThenInclude(ur => ur.Role)
            .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);

        if (user == null)
        {
            throw new NotFoundException("User", request.UserId);
        }

        // Roles holds one entry per UserRoles link, in load order, with no sorting or
        // deduplication; a user with no links gets an empty list.
        return new UserWithRolesDto
        {
            Id = user.Id,
            FullName = user.FullName,
            Email = user.Email,
            UserSource = user.UserSource,
            AdGuid = user.AdGuid,
            IsActive = user.IsActive,
            IsActivated = user.IsActivated,
            CreatedAt = user.CreatedAt,
            Roles = user.UserRoles.Select(ur => new RoleDto
            {
                Id = ur.RoleId,
                Name = ur.Role.Name
            }).ToList()
        };
    }
}
