using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.WebApi.Data;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.WebApi.Services;

/// <summary>
/// Rights on a file or folder of the virtual tree. Its creator may do everything; anyone else is
/// allowed by an unexpired grant to them or to one of their roles of at least the asked right, or
/// by the project permission of the item's project that stands for the right: "Просмотр файлов"
/// to read, "Редактирование файлов" to write or move, "Удаление файлов" to delete, and
/// "Редактирование проектов" for full access (granting rights, breaking another's lock). Grants are
/// stored for files.
/// </summary>
public class FilePermissionService : IFilePermissionService
{
    private readonly ApplicationDbContext _db;
    private readonly IProjectAuthorizationService _projects;

    public FilePermissionService(ApplicationDbContext db, IProjectAuthorizationService projects)
    {
        _db = db;
        _projects = projects;
    }

    /// <summary>
    /// FullAccess, and any type not listed, maps to "Редактирование проектов".
    /// </summary>
    public static string ProjectPermissionFor(FilePermissionType type) => type switch
    {
        FilePermissionType.Read => "Просмотр файлов",
        FilePermissionType.Write => "Редактирование файлов",
        FilePermissionType.Delete => "Удаление файлов",
        _ => "Редактирование проектов"
    };

    public async Task<FilePermissionResult> CheckPermissionAsync(long userId, Guid fileId, FilePermissionType requiredPermission, CancellationToken cancellationToken = default)
    {
        // The id is looked up as a file first and as a folder only when no file has it.
        var item = await _db.Files.Where(f => f.Id == fileId).Select(f => new { f.ProjectId, f.CreatedById }).FirstOrDefaultAsync(cancellationToken)
                   ?? await _db.VirtualFolders.Where(f => f.Id == fileId).Select(f => new { f.ProjectId, f.CreatedById }).FirstOrDefaultAsync(cancellationToken);
        if (item == null)
            return new FilePermissionResult { IsAllowed = false };
        // The creator is allowed without any grant or project check.
        if (item.CreatedById == userId)
            return new FilePermissionResult { IsAllowed = true };

        var roleIds = await GetUserRolesAsync(userId, cancellationToken);
        var now = DateTime.UtcNow;
        // A grant satisfies any right ordered at or below its own in FilePermissionType. Role
        // grants count only when RoleId is set.
        var granted = await _db.FilePermissions.AnyAsync(p => p.FileId == fileId
            && (p.UserId == userId || (p.RoleId != null && roleIds.Contains(p.RoleId.Value)))
            && (p.ExpiresAt == null || p.ExpiresAt > now)
            && p.PermissionType >= requiredPermission, cancellationToken);

        return new FilePermissionResult
        {
            IsAllowed = granted || (item.ProjectId is { } projectId
                && await _projects.HasPermissionAsync(userId, projectId, ProjectPermissionFor(requiredPermission), cancellationToken))
        };
    }

    public Task<FilePermission> GrantUserPermissionAsync(long grantedByUserId, long targetUserId, Guid fileId, FilePermissionType permissionType, DateTime? expiresAt = null, string? comment = null, CancellationToken cancellationToken = default) =>
        GrantAsync(grantedByUserId, targetUserId, null, fileId, permissionType, expiresAt, comment, cancellationToken);

    public Task<FilePermission> GrantRolePermissionAsync(long grantedByUserId, int roleId, Guid fileId, FilePermissionType permissionType, DateTime? expiresAt = null, string? comment = null, CancellationToken cancellationToken = default) =>
        GrantAsync(grantedByUserId, null, roleId, fileId, permissionType, expiresAt, comment, cancellationToken);

    public Task<int> RevokeUserPermissionAsync(long revokedByUserId, long targetUserId, Guid fileId, FilePermissionType? permissionType = null, CancellationToken cancellationToken = default) =>
        RevokeAsync(_db.FilePermissions.Where(p => p.FileId == fileId && p.UserId == targetUserId), permissionType, cancellationToken);

    public Task<int> RevokeRolePermissionAsync(long revokedByUserId, int roleId, Guid fileId, FilePermissionType? permissionType = null, CancellationToken cancellationToken = default) =>
        RevokeAsync(_db.FilePermissions.Where(p => p.FileId == fileId && p.RoleId == roleId), permissionType, cancellationToken);

    public Task<List<FilePermission>> GetFilePermissionsAsync(Guid fileId, CancellationToken cancellationToken = default) =>
        _db.FilePermissions.Include(p => p.User).Include(p => p.Role).Include(p => p.GrantedBy)
            .Where(p => p.FileId == fileId).OrderBy(p => p.GrantedAt).ToListAsync(cancellationToken);

    public async Task<int> CleanupExpiredPermissionsAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        // The rows are deleted in the database directly. Entities already tracked by this context
        // are not updated.
        return await _db.FilePermissions.Where(p => p.ExpiresAt != null && p.ExpiresAt <= now).ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>Granting any right on an item takes full access to it.</summary>
    public async Task<bool> CanGrantPermissionAsync(long userId, Guid fileId, FilePermissionType permissionToGrant, CancellationToken cancellationToken = default) =>
        (await CheckPermissionAsync(userId, fileId, FilePermissionType.FullAccess, cancellationToken)).IsAllowed;

    public Task<List<int>> GetUserRolesAsync(long userId, CancellationToken cancellationToken = default) =>
        _db.UserRoles.Where(ur => ur.UserId == userId).Select(ur => ur.RoleId).ToListAsync(cancellationToken);

    /// <summary>A grant of the same right to the same user or role is renewed rather than repeated.</summary>
    private async Task<FilePermission> GrantAsync(long grantedBy, long? userId, int? roleId, Guid fileId, FilePermissionType type, DateTime? expiresAt, string? comment, CancellationToken cancellationToken)
    {
        // Only file ids are accepted, so a folder id is rejected here even though the permission
        // check accepts folders.
        if (!await _db.Files.AnyAsync(f => f.Id == fileId, cancellationToken))
            throw new NotFoundException($"Файл {fileId} не найден");
        if (userId != null ? !await _db.Users.AnyAsync(u => u.Id == userId, cancellationToken) : !await _db.Roles.AnyAsync(r => r.Id == roleId, cancellationToken))
            throw new NotFoundException(userId != null ? $"Пользователь {userId} не найден" : $"Роль {roleId} не найдена");

        // The match is on the exact type, so grants of other types stay separate rows. A null
        // UserId or RoleId matches rows where that column is null.
        var permission = await _db.FilePermissions.FirstOrDefaultAsync(p => p.FileId == fileId && p.UserId == userId && p.RoleId == roleId && p.PermissionType == type, cancellationToken);
        if (permission == null)
        {
            permission = new FilePermission { Id = Guid.NewGuid(), FileId = fileId, UserId = userId, RoleId = roleId, PermissionType = type };
            _db.FilePermissions.Add(permission);
        }
        // Renewal overwrites the granter, time, expiry and comment. A null expiry means the grant
        // never expires.
        permission.GrantedAt = DateTime.UtcNow;
        permission.GrantedById = grantedBy;
        permission.ExpiresAt = expiresAt;
        permission.Comment = comment;
        await _db.SaveChangesAsync(cancellationToken);
        return permission;
    }

    private async Task<int> RevokeAsync(IQueryable<FilePermission> permissions, FilePermissionType? type, CancellationToken cancellationToken)
    {
        // A null type revokes every grant this user or role holds on the file.
        var revoked = await permissions.Where(p => type == null || p.PermissionType == type).ToListAsync(cancellationToken);
        _db.FilePermissions.RemoveRange(revoked);
        await _db.SaveChangesAsync(cancellationToken);
        return revoked.Count;
    }
}
