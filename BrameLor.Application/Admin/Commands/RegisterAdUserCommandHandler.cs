/*
 * Registers a user from the directory, keyed by AdGuid, and returns the new user's id. Duplicate
 * AdGuid and Email are rejected first. The licence seat guard is awaited next, and every requested
 * role id is checked, all before anything is added. The user is saved first so its id exists, then
 * role links or a Guest link are added and saved.
 */
namespace BrameLor.Application.Admin.Commands;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Licensing;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

public class RegisterAdUserCommandHandler : IRequestHandler<RegisterAdUserCommand, long>
{
    private readonly IApplicationDbContext _context;
    private readonly ILicenseSeatGuard _licenseSeatGuard;

    public RegisterAdUserCommandHandler(
        IApplicationDbContext context,
        ILicenseSeatGuard licenseSeatGuard)
    {
        _context = context;
        _licenseSeatGuard = licenseSeatGuard;
    }

    public async Task<long> Handle(RegisterAdUserCommand request, CancellationToken cancellationToken)
    {
        var dto = request.User;

        var exists = await _context.Users
            .FirstOrDefaultAsync(u => u.AdGuid == dto.AdGuid, cancellationToken);

        // A match on AdGuid throws before the email check runs, so a request clashing on both is
        // reported by AdGuid.
        if (exists != null)
        {
            throw new InvalidOperationException($"Пользователь с AdGuid {dto.AdGuid} уже зарегистрирован.");
        }

        var emailExists = await _context.Users.AnyAsync(u => u.Email == dto.Email, cancellationToken);

        if (emailExists)
        {
            throw new InvalidOperationException("Email уже используется другим пользователем.");
        }

        // This is awaited after both duplicate checks and before any entity is added, so a request
        // stopped here leaves the database untouched.
        await _licenseSeatGuard.EnsureCanAddActiveUserAsync(cancellationToken);

        var user = new User
        {
            FullName = dto.FullName,
            Email = dto.Email,
            AdGuid = dto.AdGuid,
            UserSource = "ad",
            IsActive = true,
            IsActivated = dto.ActivateImmediately,
            CreatedAt = DateTime.UtcNow
        };

        // The first unknown role id throws NotFoundException while nothing has yet been added to
        // the context.
        foreach (var roleId in dto.RoleIds.Distinct())
        {
            if (!await _context.Roles.AnyAsync(r => r.Id == roleId, cancellationToken))
            {
                throw new NotFoundException("Role", roleId);
            }
        }

        _context.Users.Add(user);
        await _context.SaveChangesAsync(cancellationToken);

        // Roles are checked one by one; unknown role ids were already rejected before the user
        // row was saved.
        if (dto.RoleIds.Any())
        {
            foreach (var roleId in dto.RoleIds.Distinct())
            {
                var roleExists = await _context.Roles
                    .FirstOrDefaultAsync(r => r.Id == roleId, cancellationToken);

                if (roleExists == null)
                {
                    throw new NotFoundException("Role", roleId);
                }

                var userRole = new UserRole
                {
                    UserId = user.Id,
                    RoleId = roleId
                };

                _context.UserRoles.Add(userRole);
            }
        }
        else if (!dto.ActivateImmediately)
        {
            var guestRole = await _context.Roles
                .FirstOrDefaultAsync(r => r.Name == "Guest", cancellationToken);

            if (guestRole != null)
            {
                var userRole = new UserRole
                {
                    UserId = user.Id,
                    RoleId = guestRole.Id
                };
                _context.UserRoles.Add(userRole);
            }
        }

        // Second save persists only the role links; duplicate ids in RoleIds are linked once.
        await _context.SaveChangesAsync(cancellationToken);

        // The role links above read user.Id after the first save, so the user row must be saved
        // before they are built.
        return user.Id;
    }
}
