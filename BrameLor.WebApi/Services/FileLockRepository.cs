using BrameLor.Application.VFS.Common.Exceptions;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.WebApi.Data;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.WebApi.Services;

/// <summary>
/// File locks (one row a file at most) on the request's own DbContext, tracked, with their file and
/// user. A lock is active until its last heartbeat plus its timeout (FileLock.IsExpired); that is
/// decided here after reading, as the timeout is per lock.
/// </summary>
public class FileLockRepository : IFileLockRepository
{
    private readonly ApplicationDbContext _db;

    public FileLockRepository(ApplicationDbContext db) => _db = db;

    /// <summary>
    /// Every lookup through Locks loads the lock's file and user with it.
    /// </summary>
    private IQueryable<FileLock> Locks => _db.FileLocks.Include(l => l.File).Include(l => l.User);

    public Task<FileLock?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        Locks.FirstOrDefaultAsync(l => l.Id == id, cancellationToken);

    /// <summary>
    /// All rows for the file are read, and expiry is decided in memory because the timeout is per
    /// lock. An expired row that has not been cleaned up yet is ignored.
    /// </summary>
    public async Task<FileLock?> GetActiveByFileIdAsync(Guid fileId, CancellationToken cancellationToken = default) =>
        (await Locks.Where(l => l.FileId == fileId).ToListAsync(cancellationToken)).FirstOrDefault(l => !l.IsExpired());

    public async Task<List<FileLock>> GetActiveByUserIdAsync(long userId, CancellationToken cancellationToken = default) =>
        (await Locks.Where(l => l.UserId == userId).ToListAsync(cancellationToken)).Where(l => !l.IsExpired()).ToList();

    /// <summary>
    /// The list is ordered oldest lock first.
    /// </summary>
    public async Task<List<FileLock>> GetActiveLocksForAdminAsync(CancellationToken cancellationToken = default) =>
        (await Locks.OrderBy(l => l.LockedAt).ToListAsync(cancellationToken)).Where(l => !l.IsExpired()).ToList();

    public async Task<List<FileLock>> GetExpiredLocks(CancellationToken cancellationToken = default) =>
        (await Locks.ToListAsync(cancellationToken)).Where(l => l.IsExpired()).ToList();

    public async Task<bool> IsFileLockedAsync(Guid fileId, CancellationToken cancellationToken = default) =>
        await GetActiveByFileIdAsync(fileId, cancellationToken) != null;

    public async Task<bool> CanUserLockFileAsync(Guid fileId, long userId, CancellationToken cancellationToken = default) =>
        await GetActiveByFileIdAsync(fileId, cancellationToken) is not { } active || active.UserId == userId;

    public async Task<FileLock> CreateAsync(FileLock fileLock, CancellationToken cancellationToken = default)
    {
        _db.FileLocks.Add(fileLock);
        await _db.SaveChangesAsync(cancellationToken);
        return fileLock;
    }

    public async Task UpdateAsync(FileLock fileLock, CancellationToken cancellationToken = default)
    {
        // A tracked lock only needs saving. A detached one is attached with all its columns marked
        // as modified.
        if (_db.Entry(fileLock).State == EntityState.Detached)
            _db.FileLocks.Update(fileLock);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // An unknown id is a no-op, the same as in UpdateHeartbeatAsync.
        if (await _db.FileLocks.FindAsync([id], cancellationToken) is { } fileLock)
        {
            _db.FileLocks.Remove(fileLock);
            await _db.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task<int> DeleteExpiredLocksAsync(CancellationToken cancellationToken = default)
    {
        // Every lock row is read to decide expiry, because there is no database filter for it.
        var expired = await GetExpiredLocks(cancellationToken);
        _db.FileLocks.RemoveRange(expired);
        await _db.SaveChangesAsync(cancellationToken);
        return expired.Count;
    }

    public async Task UpdateHeartbeatAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (await _db.FileLocks.FindAsync([id], cancellationToken) is { } fileLock)
        {
            fileLock.UpdateHeartbeat();
            await _db.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task<int> DeleteAllByFileIdAsync(Guid fileId, CancellationToken cancellationToken = default)
    {
        // Active locks are removed too, not only expired ones.
        var locks = await _db.FileLocks.Where(l => l.FileId == fileId).ToListAsync(cancellationToken);
        _db.FileLocks.RemoveRange(locks);
        await _db.SaveChangesAsync(cancellationToken);
        return locks.Count;
    }

    /// <summary>
    /// In one transaction: the file's expired locks go and the new one is stored. A lock still
    /// active (taken meanwhile by someone) refuses the new one.
    /// </summary>
    public async Task<(FileLock? createdLock, int deletedCount)> DeleteExpiredAndCreateLockAsync(Guid fileId, FileLock newLock, CancellationToken cancellationToken = default)
    {
        // If the refusal below throws, the transaction is disposed without a commit and rolls
        // back.
        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
        var existing = await Locks.Where(l => l.FileId == fileId).ToListAsync(cancellationToken);
        if (existing.FirstOrDefault(l => !l.IsExpired()) is { } active)
            throw new FileAlreadyLockedException($"Файл уже заблокирован пользователем {active.User?.FullName}");
        // Every row left at this point is expired, since an active one has already thrown.
        _db.FileLocks.RemoveRange(existing);
        // The deletions are saved before the insert, so the file never has two lock rows, even
        // inside the transaction.
        await _db.SaveChangesAsync(cancellationToken);
        // The file id argument overrides whatever FileId the new lock carried.
        newLock.FileId = fileId;
        _db.FileLocks.Add(newLock);
        await _db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return (newLock, existing.Count);
    }
}
