using BrameLor.Application.Common.Security;
using BrameLor.Application.Projects.Common;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using TaskStatus = BrameLor.Domain.Entities.TaskStatus;

namespace BrameLor.WebApi.Data;

/// <summary>
/// Makes the schema and the rows the code looks up by name or id: roles, permissions, task statuses
/// (id 4 is the completed one), priorities, and the first local administrator from InitialAdmin
/// when there is no user at all. Only what is missing is added.
/// </summary>
public static class DatabaseSeeder
{
    public static readonly string[] RoleNames =
        [.. SystemRoles.ProtectedRoles, "Пользователь АД", "Гость", "Guest"];

    /// <summary>
    /// The position is the id: index 0 becomes status 1, so Completed at index 3 is status 4.
    /// Reordering this array changes which name a new database gets for each id.
    /// </summary>
    public static readonly string[] TaskStatusNamesById =
        [TaskStatusNames.New, TaskStatusNames.InProgress, TaskStatusNames.OnReview, TaskStatusNames.Completed, TaskStatusNames.Rejected];

    public static readonly string[] PriorityNames = ["Низкий", "Средний", "Высокий", "Критический"];

    private static readonly string[] ReadPermissions = ["Просмотр проектов", "Просмотр задач", "Просмотр файлов", "Просмотр пользователей"];

    private static readonly string[] MemberPermissions =
        [.. ReadPermissions, "Создание задач", "Редактирование задач", "Загрузка файлов", "Редактирование файлов"];

    public static readonly Dictionary<string, string[]> DefaultRolePermissions = new()
    {
        [SystemRoles.Manager] = [.. ProjectMemberRoleRules.ProjectManagerPermissions],
        [SystemRoles.OfficeManager] = MemberPermissions,
        ["Пользователь АД"] = MemberPermissions,
        ["Гость"] = ReadPermissions,
        ["Guest"] = ReadPermissions
    };

    public static async Task SeedAsync(IServiceProvider services, CancellationToken cancellationToken = default)
    {
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var configuration = scope.ServiceProvider.GetRequiredService<IConfiguration>();
        await db.Database.EnsureCreatedAsync(cancellationToken);

        // Only names in ProjectManagerPermissions become permission rows. A default role
        // permission outside that list matches no row below and is skipped.
        foreach (var name in ProjectMemberRoleRules.ProjectManagerPermissions)
            if (!await db.Permissions.AnyAsync(p => p.Name == name, cancellationToken))
                db.Permissions.Add(new Permission { Name = name });
        foreach (var name in RoleNames)
            if (!await db.Roles.AnyAsync(r => r.Name == name, cancellationToken))
                db.Roles.Add(new Role { Name = name });
        for (var i = 0; i < TaskStatusNamesById.Length; i++)
            if (await db.TaskStatuses.FindAsync([(long)(i + 1)], cancellationToken) == null)
                db.TaskStatuses.Add(new TaskStatus { Id = i + 1, Name = TaskStatusNamesById[i] });
        for (var i = 0; i < PriorityNames.Length; i++)
            if (await db.Priorities.FindAsync([(long)(i + 1)], cancellationToken) == null)
                db.Priorities.Add(new Priority { Id = i + 1, Name = PriorityNames[i] });
        // Saved here because the lookups below query the database. Roles added above would not be
        // found on a fresh database until this save.
        await db.SaveChangesAsync(cancellationToken);

        // A role with no permissions yet gets its default set; administrators and directors need
        // none, as the authorisation rules let them do everything.
        foreach (var (roleName, permissionNames) in DefaultRolePermissions)
        {
            // FirstAsync throws when the role is absent, so every key of DefaultRolePermissions
            // has to be a seeded or existing role name.
            var role = await db.Roles.Include(r => r.RolePermissions).FirstAsync(r => r.Name == roleName, cancellationToken);
            // Any existing permission, even one, leaves the role untouched, so permissions an
            // administrator edited survive restarts.
            if (role.RolePermissions.Count > 0)
                continue;
            foreach (var permission in await db.Permissions.Where(p => permissionNames.Contains(p.Name)).ToListAsync(cancellationToken))
                role.RolePermissions.Add(new RolePermission { RoleId = role.Id, PermissionId = permission.Id });
        }
        await db.SaveChangesAsync(cancellationToken);

        var email = configuration["InitialAdmin:Email"];
        var password = configuration["InitialAdmin:Password"];
        // The administrator is made only while the Users table is empty. Once any user exists,
        // changing InitialAdmin has no effect.
        if (!string.IsNullOrWhiteSpace(email) && !string.IsNullOrEmpty(password) && !await db.Users.AnyAsync(cancellationToken))
        {
            var admin = new User
            {
                Email = email,
                FullName = configuration["InitialAdmin:FullName"] ?? "Администратор",
                UserSource = "local",
                IsActive = true,
                IsActivated = true,
                CreatedAt = DateTime.UtcNow
            };
            // Only the hash is stored. The hasher is given the user object because IPasswordHasher
            // takes it.
            admin.PasswordHash = scope.ServiceProvider.GetRequiredService<IPasswordHasher<User>>().HashPassword(admin, password);
            // Throws unless a role named SystemRoles.Admin was seeded or already exists.
            var adminRole = await db.Roles.FirstAsync(r => r.Name == SystemRoles.Admin, cancellationToken);
            admin.UserRoles.Add(new UserRole { RoleId = adminRole.Id });
            db.Users.Add(admin);
            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
