/*
 * Lists active file locks for the admin panel. The handler fetches the locks from the lock
 * repository and maps each one to a display row with folder path, file name and holder name. It
 * then sorts the rows in memory, newest lock first.
 */
using BrameLor.Application.Admin.Common;
using BrameLor.Application.VFS.Common.Interfaces;
using MediatR;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Admin.Queries;

/// <summary>
/// Запрос списка пессимистических блокировок файлов для администратора ТИС (read-only).
/// </summary>
public record GetFileLocksQuery : IRequest<IReadOnlyList<FileLockListItemDto>>;

/// <summary>
/// Обработчик <see cref="GetFileLocksQuery"/>.
/// </summary>
public sealed class GetFileLocksQueryHandler : IRequestHandler<GetFileLocksQuery, IReadOnlyList<FileLockListItemDto>>
{
    private readonly IFileLockRepository _fileLockRepository;
    private readonly ILogger<GetFileLocksQueryHandler> _logger;

    public GetFileLocksQueryHandler(
        IFileLockRepository fileLockRepository,
        ILogger<GetFileLocksQueryHandler> logger)
    {
        _fileLockRepository = fileLockRepository;
        _logger = logger;
    }

    public async Task<IReadOnlyList<FileLockListItemDto>> Handle(GetFileLocksQuery request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Получение списка активных блокировок файлов для админ-панели");

        var locks = await _fileLockRepository.GetActiveLocksForAdminAsync(cancellationToken);
        var items = locks
            .Select(MapToDto)
            .OrderByDescending(x => x.LockedAt)
            .ToList();

        _logger.LogInformation("Найдено {Count} активных блокировок файлов", items.Count);
        return items;
    }

    private static FileLockListItemDto MapToDto(Domain.Entities.FileLock fileLock)
    {
        // Backslashes become slashes so the path splits on '/'. For example, Docs\Specs\a.dwg
        // gives the folder Docs/Specs and, when File.Name is blank, the name a.dwg.
        var path = (fileLock.File?.Path ?? string.Empty).Replace('\\', '/');
        var lastSlash = path.LastIndexOf('/');
        // A path with no slash, or only a leading one such as /a.dwg, gets the folder "/". A
        // missing File gives an empty path, the folder "/" and an empty name.
        var folderPath = lastSlash > 0 ? path[..lastSlash] : "/";
        // The stored name wins. The path tail is used only when a character follows the last
        // slash; otherwise the whole path becomes the name.
        var fileName = !string.IsNullOrWhiteSpace(fileLock.File?.Name)
            ? fileLock.File.Name
            : (lastSlash >= 0 && lastSlash < path.Length - 1 ? path[(lastSlash + 1)..] : path);

        // When the user is not loaded, the holder is shown as a label containing the UserId.
        return new FileLockListItemDto(
            fileLock.Id,
            fileLock.LockedAt,
            folderPath,
            fileName,
            fileLock.User?.FullName ?? $"Пользователь {fileLock.UserId}",
            fileLock.UserId,
            true,
            fileLock.FileId,
            fileLock.MachineName);
    }
}
