using BrameLor.Domain.Entities;

namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// Репозиторий блокировок файлов VFS.
/// </summary>
public interface IFileLockRepository
{
    /// <summary>
    /// Получает блокировку по ID.
    /// </summary>
    Task<FileLock?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Получает активную блокировку для файла.
    /// </summary>
    Task<FileLock?> GetActiveByFileIdAsync(Guid fileId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Получает все блокировки пользователя.
    /// </summary>
    Task<List<FileLock>> GetActiveByUserIdAsync(long userId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Получает активные блокировки для администратора (все локи).
    /// </summary>
    Task<List<FileLock>> GetActiveLocksForAdminAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Получает все устаревшие блокировки.
    /// </summary>
    Task<List<FileLock>> GetExpiredLocks(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Проверяет, заблокирован ли файл.
    /// </summary>
    Task<bool> IsFileLockedAsync(Guid fileId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Проверяет, может ли пользователь заблокировать файл.
    /// </summary>
    Task<bool> CanUserLockFileAsync(Guid fileId, long userId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Создает новую блокировку.
    /// </summary>
    Task<FileLock> CreateAsync(FileLock fileLock, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Обновляет блокировку.
    /// </summary>
    Task UpdateAsync(FileLock fileLock, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Удаляет блокировку.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Удаляет устаревшие блокировки.
    /// </summary>
    Task<int> DeleteExpiredLocksAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Обновляет LastHeartbeat для блокировки.
    /// </summary>
    Task UpdateHeartbeatAsync(Guid id, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Удаляет все блокировки для файла.
    /// </summary>
    Task<int> DeleteAllByFileIdAsync(Guid fileId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Атомарная операция: удаляет устаревшие блокировки и создает новую блокировку.
    /// Использует транзакцию для предотвращения race condition.
    /// </summary>
    Task<(FileLock? createdLock, int deletedCount)> DeleteExpiredAndCreateLockAsync(
        Guid fileId, 
        FileLock newLock, 
        CancellationToken cancellationToken = default);
}
