using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;

using Microsoft.Extensions.Logging;

namespace BrameLor.Application.VFS.Services;

/// <summary>
/// Releases locks one at a time. A failure on one lock is logged and counted, and the rest of the
/// batch still runs.
/// </summary>
public sealed class FileLockReleaseService : IFileLockReleaseService
{
	private readonly IFileLockRepository _fileLockRepository;
	private readonly IVFSNotificationService _notificationService;
	private readonly IL3CacheService _l3CacheService;
	private readonly IApplicationDbContext _context;
	private readonly ILogger<FileLockReleaseService> _logger;

	public FileLockReleaseService(
		IFileLockRepository fileLockRepository,
		IVFSNotificationService notificationService,
		IL3CacheService l3CacheService,
		IApplicationDbContext context,
		ILogger<FileLockReleaseService> logger)
	{
		_fileLockRepository = fileLockRepository;
		_notificationService = notificationService;
		_l3CacheService = l3CacheService;
		_context = context;
		_logger = logger;
	}

	/// <summary>
	/// Each lock ends up in exactly one of the two counts. Exceptions of any kind, cancellation
	/// included, are counted as failures, so a cancelled batch still returns.
	/// </summary>
	public async Task<FileLockReleaseBatchResult> ReleaseLocksAsync(IEnumerable<FileLock> locks, CancellationToken cancellationToken = default)
	{
		var released = 0;
		var failed = 0;
		string? userName = null;

		foreach (var fileLock in locks)
		{
			try
			{
				var file = fileLock.File;
				if (file is null)
				{
					// Файл не загружен — удаляем лок и оповещаем без пути.
					_logger.LogWarning(
						"FileLockRelease: File navigation null для LockId={LockId}, FileId={FileId} — удаляем без SignalR пути",
						fileLock.Id,
						fileLock.FileId);

					// Without the loaded file there is no path, so only the file's own cache entry
					// is cleared and clients get null for the path.
					await _fileLockRepository.DeleteAsync(fileLock.Id, cancellationToken);
					await _l3CacheService.InvalidateFileAsync(fileLock.FileId, cancellationToken);

					userName = fileLock.User?.FullName ?? await ResolveUserNameAsync(fileLock.UserId, cancellationToken);
					await _notificationService.NotifyFileLockChangedAsync(
						fileLock.FileId,
						fileLock.UserId,
						userName,
						fileLock.MachineName,
						false,
						null,
						cancellationToken);

					released++;
					continue;
				}

				userName = fileLock.User?.FullName ?? await ResolveUserNameAsync(fileLock.UserId, cancellationToken);

				// The notification comes last. If the delete or the cache step throws, clients are
				// not told and the lock counts as failed.
				await _fileLockRepository.DeleteAsync(fileLock.Id, cancellationToken);
				await _l3CacheService.InvalidateFileAsync(file.Id, cancellationToken);

				// Инвалидируем L3-кеш родительской папки.
				await InvalidateParentFolderCacheAsync(file.Path, cancellationToken);

				await _notificationService.NotifyFileLockChangedAsync(
					file.Id,
					fileLock.UserId,
					userName,
					fileLock.MachineName,
					false,
					file.Path,
					cancellationToken);

				released++;

				_logger.LogInformation(
					"FileLockRelease: снята блокировка FileId={FileId}, Path={Path}, UserId={UserId}, Machine={Machine}",
					file.Id,
					file.Path,
					fileLock.UserId,
					fileLock.MachineName);
			}
			catch (Exception exception)
			{
				failed++;
				_logger.LogWarning(
					exception,
					"FileLockRelease: ошибка снятия LockId={LockId}, UserId={UserId}",
					fileLock.Id,
					fileLock.UserId);
			}
		}

		return new FileLockReleaseBatchResult
		{
			ReleasedCount = released,
			FailedCount = failed
		};
	}

	private async Task InvalidateParentFolderCacheAsync(string filePath, CancellationToken cancellationToken)
	{
		// Сбрасываем L3-кеш папки, в которой лежит файл.
		var normalizedPath = filePath.Replace('\\', '/');
		var parentPath = Path.GetDirectoryName(normalizedPath);
		// A bare name such as "plan.dwg" has no parent folder, so nothing is invalidated.
		if (string.IsNullOrEmpty(parentPath))
		{
			return;
		}

		try
		{
			await _l3CacheService.InvalidateFolderByPathAsync(parentPath, cancellationToken);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(
				ex,
				"FileLockRelease: не удалось инвалидировать L3 для {ParentPath}",
				parentPath);
		}
	}

	/// <summary>
	/// Falls back to "Пользователь {id}" when the user is missing or the lookup fails, so a
	/// notification always carries a name.
	/// </summary>
	private async Task<string> ResolveUserNameAsync(long userId, CancellationToken cancellationToken)
	{
		try
		{
			var user = await _context.Users.FindAsync(new object[] { userId }, cancellationToken);
			return user?.FullName ?? $"Пользователь {userId}";
		}
		catch
		{
			return $"Пользователь {userId}";
		}
	}
}
