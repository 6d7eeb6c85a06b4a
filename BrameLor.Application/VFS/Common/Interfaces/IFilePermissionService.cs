using BrameLor.Domain.Entities;

namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// Интерфейс сервиса для проверки разрешений файлов VFS.
/// </summary>
public interface IFilePermissionService
{
    /// <summary>
    /// Проверяет, есть ли у пользователя указанное разрешение для файла.
    /// Поддерживает как прямые разрешения пользователей, так и разрешения через роли.
    /// </summary>
    /// <param name="userId">ID пользователя</param>
    /// <param name="fileId">ID файла</param>
    /// <param name="requiredPermission">Требуемое разрешение</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Результат проверки разрешений с методом доступа</returns>
    Task<FilePermissionResult> CheckPermissionAsync(
        long userId,
        Guid fileId,
        FilePermissionType requiredPermission,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Предоставляет разрешение пользователю для файла.
    /// </summary>
    /// <param name="grantedByUserId">ID пользователя, предоставляющего разрешение</param>
    /// <param name="targetUserId">ID пользователя, которому предоставляется разрешение</param>
    /// <param name="fileId">ID файла</param>
    /// <param name="permissionType">Тип разрешения</param>
    /// <param name="expiresAt">Время истечения разрешения (опционально)</param>
    /// <param name="comment">Комментарий к разрешению (опционально)</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Созданное разрешение файла</returns>
    Task<FilePermission> GrantUserPermissionAsync(
        long grantedByUserId,
        long targetUserId,
        Guid fileId,
        FilePermissionType permissionType,
        DateTime? expiresAt = null,
        string? comment = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Предоставляет разрешение роли для файла (все пользователи с этой ролью получат разрешение).
    /// </summary>
    /// <param name="grantedByUserId">ID пользователя, предоставляющего разрешение</param>
    /// <param name="roleId">ID роли</param>
    /// <param name="fileId">ID файла</param>
    /// <param name="permissionType">Тип разрешения</param>
    /// <param name="expiresAt">Время истечения разрешения (опционально)</param>
    /// <param name="comment">Комментарий к разрешению (опционально)</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Созданное разрешение файла</returns>
    Task<FilePermission> GrantRolePermissionAsync(
        long grantedByUserId,
        int roleId,
        Guid fileId,
        FilePermissionType permissionType,
        DateTime? expiresAt = null,
        string? comment = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Отзывает разрешение пользователя для файла.
    /// </summary>
    /// <param name="revokedByUserId">ID пользователя, отзывающего разрешение</param>
    /// <param name="targetUserId">ID пользователя, у которого отзывается разрешение</param>
    /// <param name="fileId">ID файла</param>
    /// <param name="permissionType">Тип разрешения (если не указан, удаляются все разрешения для пользователя-файла)</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Количество удаленных разрешений</returns>
    Task<int> RevokeUserPermissionAsync(
        long revokedByUserId,
        long targetUserId,
        Guid fileId,
        FilePermissionType? permissionType = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Отзывает разрешение роли для файла.
    /// </summary>
    /// <param name="revokedByUserId">ID пользователя, отзывающего разрешение</param>
    /// <param name="roleId">ID роли</param>
    /// <param name="fileId">ID файла</param>
    /// <param name="permissionType">Тип разрешения (если не указан, удаляются все разрешения для роли-файла)</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Количество удаленных разрешений</returns>
    Task<int> RevokeRolePermissionAsync(
        long revokedByUserId,
        int roleId,
        Guid fileId,
        FilePermissionType? permissionType = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Получает все разрешения для файла.
    /// </summary>
    /// <param name="fileId">ID файла</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Список всех разрешений для файла</returns>
    Task<List<FilePermission>> GetFilePermissionsAsync(
        Guid fileId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Удаляет все просроченные разрешения.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Количество удаленных разрешений</returns>
    Task<int> CleanupExpiredPermissionsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверяет, может ли пользователь предоставлять указанные разрешения для файла.
    /// Проверяет иерархическую структуру: если пользователь имеет разрешение на папку,
    /// он может предоставлять любые разрешения на файлы в этой папке.
    /// </summary>
    /// <param name="userId">ID пользователя</param>
    /// <param name="fileId">ID файла</param>
    /// <param name="permissionToGrant">Разрешение для предоставления</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>True, если пользователь может предоставлять разрешение</returns>
    Task<bool> CanGrantPermissionAsync(
        long userId,
        Guid fileId,
        FilePermissionType permissionToGrant,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Получает все роли пользователя.
    /// </summary>
    /// <param name="userId">ID пользователя</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Список ID ролей пользователя</returns>
    Task<List<int>> GetUserRolesAsync(
        long userId,
        CancellationToken cancellationToken = default);
}
