/*
 * Returns every role, sorted by name, as a DTO with its permission names and user count. Roles are
 * read once from the database context with their permissions and user links loaded, then projected
 * in memory.
 */
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;

namespace BrameLor.Application.Admin.Queries;

public class GetAllRolesQueryHandler : IRequestHandler<GetAllRolesQuery, List<Common.RoleDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetAllRolesQueryHandler> _logger;

    public GetAllRolesQueryHandler(
        IApplicationDbContext context,
        ILogger<GetAllRolesQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<List<Common.RoleDto>> Handle(GetAllRolesQuery request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("📋 Получение всех ролей системы");

        // Both includes are needed because the projection below reads
        // RolePermissions.Permission.Name and UserRoles.Count from the loaded collections.
        // AsNoTracking keeps these read-only entities out of the change tracker.
        var roles = await _context.Roles
            .Include(r => r.RolePermissions)
                .ThenInclude(rp => rp.Permission)
            .Include(r => r.UserRoles)
            .AsNoTracking()
            .OrderBy(r => r.Name)
            .ToListAsync(cancellationToken);

        var result = roles.Select(r => new Common.RoleDto
        {
            Id = r.Id,
            Name = r.Name,
            Description = null,
            Permissions = r.RolePermissions.Select(rp => rp.Permission.Name).OrderBy(p => p).ToList(),
            UsersCount = r.UserRoles.Count
        }).ToList();

        _logger.LogInformation("✅ Найдено {Count} ролей", result.Count);

        return result;
    }
}
