/*
 * Lets an administrator force-release a single file lock by its id. The handler loads the lock and
 * throws NotFoundException when it is absent. It then passes the lock as a one-element array to
 * the release service and turns the service's released and failed counts into a Success flag with
 * a user-facing message, instead of throwing.
 */
using FluentValidation;
using MediatR;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.VFS.Common.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Admin.Commands;

/// <summary>
/// Команда для админского снятия блокировки файла
/// </summary>
public sealed record AdminForceUnlockFileLockCommand(Guid LockId) : IRequest<AdminForceUnlockFileLockResult>;

/// <summary>
/// Результат админского снятия блокировки
/// </summary>
public sealed class AdminForceUnlockFileLockResult
{
    /// <summary>
    /// True only when the release service reported at least one released lock and no failures.
    /// </summary>
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Обработчик команды админского снятия блокировки файла
/// </summary>
public sealed class AdminForceUnlockFileLockCommandHandler : IRequestHandler<AdminForceUnlockFileLockCommand, AdminForceUnlockFileLockResult>
{
    private readonly IFileLockRepository _fileLockRepository;
    private readonly IFileLockReleaseService _releaseService;
    private readonly ILogger<AdminForceUnlockFileLockCommandHandler> _logger;

    public AdminForceUnlockFileLockCommandHandler(
        IFileLockRepository fileLockRepository,
        IFileLockReleaseService releaseService,
        ILogger<AdminForceUnlockFileLockCommandHandler> logger)
    {
        _fileLockRepository = fileLockRepository;
        _releaseService = releaseService;
        _logger = logger;
    }

    public async Task<AdminForceUnlockFileLockResult> Handle(
        AdminForceUnlockFileLockCommand request,
        CancellationToken cancellationToken)
    {
        // A missing lock is an exception, while a lock that exists but fails to release becomes a
        // Success=false result.
        var fileLock = await _fileLockRepository.GetByIdAsync(request.LockId, cancellationToken);
        if (fileLock is null)
        {
            throw new NotFoundException("FileLock", request.LockId);
        }

        _logger.LogInformation(
            "Админ принудительно снимает блокировку LockId={LockId}, FileId={FileId}, UserId={UserId}",
            fileLock.Id,
            fileLock.FileId,
            fileLock.UserId);

        // Wrapping the single lock in an array reuses the batch release call, so the result is
        // reported as counts rather than as a single outcome.
        var releaseResult = await _releaseService.ReleaseLocksAsync(
            new[] { fileLock },
            cancellationToken);

        // Both counts matter. With one lock, Released=1 and Failed=0 is success. Released=0 and
        // Failed=0, where nothing happened, counts as failure, and so does any failure.
        var success = releaseResult.ReleasedCount > 0 && releaseResult.FailedCount == 0;
        if (!success)
        {
            _logger.LogWarning(
                "Не удалось снять блокировку LockId={LockId}: Released={Released}, Failed={Failed}",
                request.LockId,
                releaseResult.ReleasedCount,
                releaseResult.FailedCount);

            return new AdminForceUnlockFileLockResult
            {
                Success = false,
                Message = "Не удалось снять блокировку. Попробуйте обновить список и повторить."
            };
        }

        return new AdminForceUnlockFileLockResult
        {
            Success = true,
            Message = "Блокировка успешно снята"
        };
    }
}
