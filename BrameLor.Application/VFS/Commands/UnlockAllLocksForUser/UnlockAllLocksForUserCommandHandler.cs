/*
 * Releases the active file locks of one user, optionally only those held from a given machine, and
 * reports how many were released and how many failed. The handler loads the user's active locks
 * from the repository, filters them by machine name when one is given, and hands the rest to the
 * lock release service, which does the actual releasing and counting. Empty results return early
 * with Success true and zero counts.
 */
using BrameLor.Application.VFS.Common.Interfaces;
using Microsoft.Extensions.Logging;
using MediatR;

namespace BrameLor.Application.VFS.Commands.UnlockAllLocksForUser;

/// <summary>
/// Обработчик снятия всех блокировок пользователя.
/// Снимает все активные блокировки пользователя (при заданном MachineName — только с этой машины).
/// Делегирует снятие в <see cref="IFileLockReleaseService"/>.
/// </summary>
public sealed class UnlockAllLocksForUserCommandHandler : IRequestHandler<UnlockAllLocksForUserCommand, UnlockAllLocksForUserResult>
{
    private readonly IFileLockRepository _fileLockRepository;
    private readonly IFileLockReleaseService _releaseService;
    private readonly ILogger<UnlockAllLocksForUserCommandHandler> _logger;

    public UnlockAllLocksForUserCommandHandler(
        IFileLockRepository fileLockRepository,
        IFileLockReleaseService releaseService,
        ILogger<UnlockAllLocksForUserCommandHandler> logger)
    {
        _fileLockRepository = fileLockRepository;
        _releaseService = releaseService;
        _logger = logger;
    }

    public async Task<UnlockAllLocksForUserResult> Handle(UnlockAllLocksForUserCommand request, CancellationToken cancellationToken)
    {
        // The caller's token is not used; every call below gets CancellationToken.None, so a
        // cancelled request still runs to completion.
        var ct = CancellationToken.None;

        var activeLocks = await _fileLockRepository.GetActiveByUserIdAsync(request.UserId, ct);
        if (activeLocks.Count == 0)
        {
            return new UnlockAllLocksForUserResult { Success = true, ReleasedCount = 0, FailedCount = 0, Message = "Активных блокировок нет" };
        }

        // Фильтруем по MachineName если задано (для cleanup при перезапуске — только свои блокировки с текущей машины)
        IEnumerable<Domain.Entities.FileLock> source = activeLocks;
        // A null, empty or whitespace-only MachineName means no filter, so every active lock of
        // the user is released.
        if (!string.IsNullOrWhiteSpace(request.MachineName))
        {
            // Machine names are compared ordinal and case-insensitive, so a lock held from "PC01"
            // matches a request for "pc01".
            source = activeLocks.Where(l => string.Equals(l.MachineName, request.MachineName, StringComparison.OrdinalIgnoreCase));
        }

        var toRelease = source.ToList();
        // This second early return differs from the first only in its message: the user has active
        // locks, but none from the given machine.
        if (toRelease.Count == 0)
        {
            return new UnlockAllLocksForUserResult { Success = true, ReleasedCount = 0, FailedCount = 0, Message = "Нет блокировок для указанной машины" };
        }

        var result = await _releaseService.ReleaseLocksAsync(toRelease, ct);
        // Success is true only when the release service reports no failures; for example, 3
        // released and 1 failed gives Success false with both counts passed through.
        var success = result.FailedCount == 0;

        _logger.LogInformation(
            "UnlockAll: UserId={UserId}, Machine={Machine}, Released={Released}, Failed={Failed}",
            request.UserId, request.MachineName ?? "(any)", result.ReleasedCount, result.FailedCount);

        return new UnlockAllLocksForUserResult
        {
            Success = success,
            ReleasedCount = result.ReleasedCount,
            FailedCount = result.FailedCount,
            Message = $"Снято: {result.ReleasedCount}, ошибок: {result.FailedCount}"
        };
    }
}
