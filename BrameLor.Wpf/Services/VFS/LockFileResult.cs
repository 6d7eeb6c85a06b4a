/*
 * Packs the outcome of a lock attempt into a status and a lock id; the factories set the id only
 * on success.
 */
using System;

namespace BrameLor.Wpf.Services.VFS;

/// <summary>
/// Result of a lock acquisition attempt.
/// </summary>
public readonly record struct LockFileResult(LockFileStatus Status, Guid? LockId)
{
    public static LockFileResult Success(Guid lockId) => new LockFileResult(LockFileStatus.Success, lockId);
    
    /// <summary>
    /// Conflict and transient errors carry a null LockId, so callers should check Status before
    /// reading it.
    /// </summary>
    public static LockFileResult Conflict() => new LockFileResult(LockFileStatus.Conflict, null);
    
    public static LockFileResult TransientError() => new(LockFileStatus.TransientError, null);
}
