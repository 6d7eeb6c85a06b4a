using BrameLor.Domain.Entities;

namespace BrameLor.Application.VFS.Common.Interfaces;

/// <summary>
/// Массовое освобождение блокировок файлов VFS.
/// </summary>
public interface IFileLockReleaseService
{
    /// <summary>
    /// Освобождает переданные блокировки и возвращает итог операции.
    /// </summary>
    Task<FileLockReleaseBatchResult> ReleaseLocksAsync(IEnumerable<FileLock> locks, CancellationToken cancellationToken = default);
}
