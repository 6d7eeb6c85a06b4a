/*
 * Declares the parameterless command that releases expired file locks, and its result with
 * released and failed counts.
 */
using MediatR;

namespace BrameLor.Application.VFS.Commands.CleanupExpiredFileLocks;

public sealed class CleanupExpiredFileLocksCommand : IRequest<CleanupExpiredFileLocksResult>
{
}

public sealed class CleanupExpiredFileLocksResult
{
    public int ReleasedCount { get; init; }
    public int FailedCount { get; init; }
    /// <summary>
    /// True whenever nothing failed, including a run that found no locks.
    /// </summary>
    public bool Success => FailedCount == 0;
}
