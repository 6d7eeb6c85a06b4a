/*
 * Lists every user as a UserDto through a query that takes no parameters.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Users.Common;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Users.Queries;

public record GetUsersQuery : IRequest<IReadOnlyCollection<UserDto>>;

public class GetUsersQueryHandler :
    IRequestHandler<GetUsersQuery, IReadOnlyCollection<UserDto>>
{
    private readonly IApplicationDbContext _dbContext;

    public GetUsersQueryHandler(IApplicationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyCollection<UserDto>> Handle(
        GetUsersQuery request,
        CancellationToken cancellationToken)
    {
        // Reads without change tracking and projects inside the query, so only the four mapped
        // columns are selected; with no filter or ordering, inactive users are included, and the
        // order is whatever the database returns.
        return await _dbContext.Users
            .AsNoTracking()
            .Select(u => new UserDto
            {
                Id = u.Id,
                FullName = u.FullName,
                Email = u.Email,
                IsActive = u.IsActive
            })
            .ToListAsync(cancellationToken);
    }
}
