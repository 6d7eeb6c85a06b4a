/*
 * Creates a role from a name and an optional list of permission ids. A name already in use is
 * rejected, and every listed permission must exist before anything is staged. The role is saved to
 * obtain its id, and then one RolePermission per distinct id is added in a second save. The audit
 * entry and information log follow both saves, and the new role id is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.Application.Admin.Commands;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Exceptions;

namespace BrameLor.Application.Admin.Commands;

public record CreateRoleCommand : IRequest<int>
{
    public required string Name { get; init; }
    /// <summary>
    /// The list defaults to empty, so a request that omits it creates a role with no permissions.
    /// </summary>
    public List<int> PermissionIds { get; init; } = new();
}

public class CreateRoleCommandHandler : IRequestHandler<CreateRoleCommand, int>
{
    private readonly IApplicationDbContext _context;
    private readonly IAuditLogService _auditLogService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CreateRoleCommandHandler> _logger;

    public CreateRoleCommandHandler(
        IApplicationDbContext context,
        IAuditLogService auditLogService,
        ICurrentUserService currentUserService,
        ILogger<CreateRoleCommandHandler> logger)
    {
        _context = context;
        _auditLogService = auditLogService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<int> Handle(CreateRoleCommand request, CancellationToken cancellationToken)
    {
        // The name is compared exactly as given, with no trimming or case folding here. Whether
        // "Admin" and "admin" clash depends on the database collation.
        var exists = await _context.Roles.AnyAsync(r => r.Name == request.Name, cancellationToken);

        if (exists)
        {
            throw new InvalidOperationException($"Роль с именем '{request.Name}' уже существует.");
        }

        var role = new Role
        {
            Name = request.Name
        };

        // One query runs per listed id, duplicates included. For example, [3, 3, 5] makes three
        // existence queries here but creates only two links below.
        foreach (var permissionId in request.PermissionIds)
        {
            if (!await _context.Permissions.AnyAsync(p => p.Id == permissionId, cancellationToken))
            {
                throw new NotFoundException("Permission", permissionId);
            }
        }

        _context.Roles.Add(role);
        // The role is saved before permissions are linked, because RolePermission needs role.Id.
        // Unknown permission ids are rejected above, before the role is saved.
        await _context.SaveChangesAsync(cancellationToken);

        if (request.PermissionIds.Any())
        {
            // Every permission id must exist. Duplicate ids in the list are linked once.
            foreach (var permissionId in request.PermissionIds.Distinct())
            {
                var permission = await _context.Permissions
                    .FirstOrDefaultAsync(p => p.Id == permissionId, cancellationToken);

                if (permission == null)
                {
                    throw new NotFoundException("Permission", permissionId);
                }

                var rolePermission = new RolePermission
                {
                    RoleId = role.Id,
                    PermissionId = permissionId
                };

                _context.RolePermissions.Add(rolePermission);
            }

            await _context.SaveChangesAsync(cancellationToken);
        }
        // 0 is recorded as the actor when the current user has no id.
        var currentUserId = _currentUserService.UserId ?? 0;
        await _auditLogService.LogAsync(
            currentUserId,
            "CreateRole",
            "Role",
            role.Id.ToString(),
            $"Role '{role.Name}' created by admin",
            null,
            cancellationToken);

        _logger.LogInformation(
            "✅ Роль '{RoleName}' создана администратором {AdminId}",
            role.Name, currentUserId);

        // role.Id is filled in by the first SaveChangesAsync.
        return role.Id;
    }
}
