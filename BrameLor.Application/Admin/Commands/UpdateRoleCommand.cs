/*
 * Updates a role's name and, optionally, its permission set. The handler loads the role with its
 * RolePermissions and refuses the Админ role outright. It also refuses renaming a protected system
 * role or taking a name another role already has. Permissions are replaced only when the request
 * lists some, and everything is written in one SaveChangesAsync call. An audit entry then records
 * the old and new names and the requested permission names.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Admin.Commands;

/// <summary>
/// Команда на обновление роли
/// </summary>
public record UpdateRoleCommand : IRequest<Unit>
{
    /// <summary>
    /// ID роли
    /// </summary>
    public int RoleId { get; init; }
    
    /// <summary>
    /// Новое название роли
    /// </summary>
    public string Name { get; init; } = string.Empty;
    
    /// <summary>
    /// Список разрешений
    /// </summary>
    public List<string> Permissions { get; init; } = new();
}

/// <summary>
/// Обработчик команды обновления роли
/// </summary>
public class UpdateRoleCommandHandler : IRequestHandler<UpdateRoleCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly IAuditLogService _auditLogService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<UpdateRoleCommandHandler> _logger;

    public UpdateRoleCommandHandler(
        IApplicationDbContext context,
        IAuditLogService auditLogService,
        ICurrentUserService currentUserService,
        ILogger<UpdateRoleCommandHandler> logger)
    {
        _context = context;
        _auditLogService = auditLogService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Unit> Handle(UpdateRoleCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("🔄 Обновление роли ID={RoleId}", request.RoleId);
        
        // RolePermissions is included so the existing links are loaded and tracked; without it,
        // the RemoveRange below would have nothing loaded to remove.
        var role = await _context.Roles
            .Include(r => r.RolePermissions)
            .FirstOrDefaultAsync(r => r.Id == request.RoleId, cancellationToken);
            
        if (role == null)
        {
            _logger.LogWarning("⚠️ Роль ID={RoleId} не найдена", request.RoleId);
            throw new KeyNotFoundException($"Роль с ID {request.RoleId} не найдена");
        }
        
        // ТОЛЬКО роль "Админ" НЕ может быть отредактирована
        if (role.Name.Equals("Админ", StringComparison.OrdinalIgnoreCase))
        {
            // The name check ignores case and runs before any rename or permission change, so this
            // role can be neither renamed nor given other permissions.
            _logger.LogWarning("Попытка изменить роль Админ: запрещено");
            throw new InvalidOperationException("Роль «Админ» нельзя редактировать");
        }
        
        // Captured before the rename so the audit message can show both the old and the new name.
        var oldName = role.Name;
        
        // Системные роли нельзя переименовать
        if (!string.IsNullOrWhiteSpace(request.Name) && request.Name != role.Name)
        {
            // A rename happens only for a non-blank name that differs from the current one by
            // ordinal comparison; an empty Name keeps the current name. Protection is checked
            // against the current name, not the requested one.
            if (BrameLor.Application.Common.Security.SystemRoles.IsProtected(role.Name))
            {
                _logger.LogWarning("Попытка переименовать системную роль: {RoleName}", role.Name);
                throw new InvalidOperationException($"Системную роль «{role.Name}» нельзя переименовывать");
            }
            
            // The role being updated is excluded from the uniqueness check. Case sensitivity of
            // the comparison follows the database collation, since the query is translated to SQL.
            var existingRole = await _context.Roles
                .FirstOrDefaultAsync(r => r.Name == request.Name && r.Id != request.RoleId, cancellationToken);
            if (existingRole != null)
            {
                _logger.LogWarning("Роль с названием {Name} уже существует", request.Name);
                throw new InvalidOperationException($"Роль с названием '{request.Name}' уже существует");
            }
            role.Name = request.Name;
        }
        
        // Обновляем разрешения только если переданы
        if (request.Permissions.Any())
        {
            // Очищаем старые разрешения
            _context.RolePermissions.RemoveRange(role.RolePermissions);
            
            // Добавляем новые
            var allPermissions = await _context.Permissions.ToListAsync(cancellationToken);
            // All Permission rows are loaded once, so each name is matched in memory. Names must
            // match exactly, and an unknown name is logged and skipped, leaving the role with only
            // the known ones. An empty request list leaves existing permissions untouched.
            foreach (var permissionName in request.Permissions)
            {
                var permission = allPermissions.FirstOrDefault(p => p.Name == permissionName);
                if (permission != null)
                {
                    // The old links were marked for removal above and the new ones are added to
                    // the same context, so SaveChangesAsync applies the deletes and inserts
                    // together.
                    var rolePermission = new RolePermission
                    {
                        RoleId = role.Id,
                        PermissionId = permission.Id
                    };
                    _context.RolePermissions.Add(rolePermission);
                }
                else
                {
                    _logger.LogWarning("⚠️ Разрешение {PermissionName} не найдено", permissionName);
                }
            }
        }
        
        await _context.SaveChangesAsync(cancellationToken);
        
        // Логируем
        var currentUserId = _currentUserService.UserId ?? 0;
        // An unidentified caller is recorded as 0. The permission list in the message is the
        // requested names, including any that were not found.
        await _auditLogService.LogAsync(
            currentUserId,
            "UpdateRole",
            "Role",
            role.Id.ToString(),
            $"Роль '{oldName}' обновлена. Новое название: '{role.Name}', Разрешения: {string.Join(", ", request.Permissions)}",
            cancellationToken: cancellationToken);
        
        _logger.LogInformation("✅ Роль ID={RoleId} успешно обновлена", request.RoleId);
        
        return Unit.Value;
    }
}
