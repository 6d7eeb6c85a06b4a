/*
 * Releases the file locks that the repository reports as expired by passing them all to the
 * release service in one call. It then copies the service's released and failed counts into the
 * command result.
 */
using MediatR;
using Microsoft.Extensions.Logging;
using BrameLor.Application.VFS.Common.Interfaces;

namespace BrameLor.Application.VFS.Commands.CleanupExpiredFileLocks;

public sealed class CleanupExpiredFileLocksCommandHandler : IRequestHandler<CleanupExpiredFileLocksCommand, CleanupExpiredFileLocksResult>
{
    private readonly IFileLockRepository _fileLockRepository;
    private readonly IFileLockReleaseService _releaseService;
    private readonly ILogger<CleanupExpiredFileLocksCommandHandler> _logger;

    public CleanupExpiredFileLocksCommandHandler(
        IFileLockRepository fileLockRepository,
        IFileLockReleaseService releaseService,
        ILogger<CleanupExpiredFileLocksCommandHandler> logger)
    {
        _fileLockRepository = fileLockRepository;
        _releaseService = releaseService;
        _logger = logger;
    }

    public async Task<CleanupExpiredFileLocksResult> Handle(CleanupExpiredFileLocksCommand request, CancellationToken cancellationToken)
    {
        var expiredLocks = await _fileLockRepository.GetExpiredLocks(cancellationToken);

        // When nothing has expired, returns zero counts without logging or calling the release
        // service, so Success is true.
        if (expiredLocks.Count == 0)
        {
            return new CleanupExpiredFileLocksResult
            {
                ReleasedCount = 0,
                FailedCount = 0,
            };
        }

        _logger.LogInformation(
            "CleanupExpiredFileLocks: найдено просроченных locks: {Count}",
            expiredLocks.Count);

        // The handler catches nothing, so any exception from the repository or the release service
        // propagates to the caller.
        var result = await _releaseService.ReleaseLocksAsync(expiredLocks, cancellationToken);

        return new CleanupExpiredFileLocksResult
        {
            ReleasedCount = result.ReleasedCount,
            FailedCount = result.FailedCount,
        };
    }
}
