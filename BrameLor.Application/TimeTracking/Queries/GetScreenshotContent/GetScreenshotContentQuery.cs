/*
 * Returns a stored screenshot's bytes with a usable content type and file name. The handler loads
 * the screenshot with its time log entry and allows the entry's owner, or a holder of either of
 * the two listed roles, to read it. It then reads the file through the storage adapter. The
 * content type comes from storage metadata, else from the file extension, and is corrected from
 * the leading bytes when it is not already an image type.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Security;
using BrameLor.Application.VFS.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.IO;

namespace BrameLor.Application.TimeTracking.Queries.GetScreenshotContent;

public sealed record GetScreenshotContentQuery : IRequest<ScreenshotContentResult>
{
    public required Guid ScreenshotId { get; init; }
}

public sealed class ScreenshotContentResult
{
    public byte[] Data { get; init; } = Array.Empty<byte>();
    public string ContentType { get; init; } = "application/octet-stream";
    public string FileName { get; init; } = "screenshot";
}

public sealed class GetScreenshotContentQueryHandler : IRequestHandler<GetScreenshotContentQuery, ScreenshotContentResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IStorageAdapter _storageAdapter;
    private readonly ILogger<GetScreenshotContentQueryHandler> _logger;

    public GetScreenshotContentQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IStorageAdapter storageAdapter,
        ILogger<GetScreenshotContentQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _storageAdapter = storageAdapter;
        _logger = logger;
    }

    public async Task<ScreenshotContentResult> Handle(GetScreenshotContentQuery request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("User not authorized");

        // Include loads the owning entry in the same query, so its UserId is available for the
        // ownership check below.
        var screenshot = await _context.Screenshots
            .Include(s => s.TimeLogEntry)
            .FirstOrDefaultAsync(s => s.Id == request.ScreenshotId, cancellationToken);

        if (screenshot == null)
        {
            _logger.LogWarning("📸 Скриншот {ScreenshotId} не найден", request.ScreenshotId);
            throw new NotFoundException("Screenshot", request.ScreenshotId);
        }

        // A screenshot whose entry did not load is reported as a missing TimeLogEntry, not as a
        // missing screenshot.
        var ownerUserId = screenshot.TimeLogEntry?.UserId;
        if (!ownerUserId.HasValue)
        {
            _logger.LogWarning("📸 Скриншот {ScreenshotId} найден, но TimeLogEntry отсутствует", request.ScreenshotId);
            throw new NotFoundException("TimeLogEntry", screenshot.TimeLogEntryId);
        }

        // Owners pass straight through. Anyone else needs one of the two roles, and null roles are
        // checked as an empty list.
        if (ownerUserId != currentUserId)
        {
            var currentUserRoles = _currentUserService.UserRoles ?? Array.Empty<string>();
            var isAdminOrDirector = SystemRoles.HasAnyRole(currentUserRoles, "Админ", "Директор");
            if (!isAdminOrDirector)
            {
                _logger.LogWarning(
                    "🔒 Пользователь {UserId} не имеет прав на просмотр скриншота {ScreenshotId} (владелец {OwnerId})",
                    currentUserId,
                    request.ScreenshotId,
                    ownerUserId);

                throw new ForbiddenAccessException("You do not have permission to view this screenshot");
            }
        }

        var nasPath = screenshot.NasPath;
        // A path ending in a separator yields an empty name, which the result replaces with
        // "screenshot".
        var fileName = Path.GetFileName(nasPath);

        // Read before the content type is settled because the magic-byte check below needs the
        // bytes.
        var data = await _storageAdapter.RetrieveFileAsync(nasPath, cancellationToken);

        string contentType;
        try
        {
            // Metadata failures are not fatal: an exception, a null result or a null ContentType
            // all fall back to the extension guess.
            var storageInfo = await _storageAdapter.GetFileInfoAsync(nasPath, cancellationToken);
            contentType = storageInfo?.ContentType ?? GuessContentTypeByExtension(fileName);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "📸 Не удалось получить FileInfo для {NasPath}, используем fallback content-type", nasPath);
            contentType = GuessContentTypeByExtension(fileName);
        }

        // Example: storage reports nothing and the name is "frame.bin", so the guess is
        // application/octet-stream. If the bytes start FF D8 FF, the result becomes image/jpeg.
        contentType = FixContentTypeByMagicBytesIfNeeded(contentType, data);

        return new ScreenshotContentResult
        {
            Data = data,
            ContentType = contentType,
            FileName = string.IsNullOrWhiteSpace(fileName) ? "screenshot" : fileName
        };
    }

    /// <summary>
    /// Lowercasing makes the match case-insensitive, so ".PNG" maps to image/png. No extension, or
    /// any unlisted one, gives application/octet-stream.
    /// </summary>
    private static string GuessContentTypeByExtension(string fileName)
    {
        var ext = Path.GetExtension(fileName)?.ToLowerInvariant();
        return ext switch
        {
            ".jpg" => "image/jpeg",
            ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Only a blank or non-image type is overridden, with the prefix compared case-insensitively; a
    /// claimed image type is never checked against the bytes.
    /// </summary>
    private static string FixContentTypeByMagicBytesIfNeeded(string contentType, byte[] data)
    {
        // Если contentType уже image/* - не трогаем
        if (!string.IsNullOrWhiteSpace(contentType) && contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return contentType;
        }

        // Null data or fewer than 8 bytes skips every signature check, which also keeps the
        // fixed-index PNG test in range.
        if (data is null || data.Length < 8)
        {
            return contentType;
        }

        // JPEG: FF D8 FF
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
        {
            return "image/jpeg";
        }

        // PNG: 89 50 4E 47 0D 0A 1A 0A
        if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47 &&
            data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A)
        {
            return "image/png";
        }

        // GIF: GIF87a / GIF89a
        if (data.Length >= 6 && data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38)
        {
            // 0x37 or 0x39 and 'a'
            if ((data[4] == 0x37 || data[4] == 0x39) && data[5] == 0x61)
            {
                return "image/gif";
            }
        }

        // WEBP: RIFF....WEBP
        if (data.Length >= 12 &&
            data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46 &&
            data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50)
        {
            return "image/webp";
        }

        // No signature matched, so the incoming type is kept unchanged.
        return contentType;
    }
}
