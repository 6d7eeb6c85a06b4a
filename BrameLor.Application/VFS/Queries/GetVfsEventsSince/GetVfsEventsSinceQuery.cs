using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.VFS.Queries.GetVfsEventsSince;

/// <summary>
/// Запрос событий FUSE между двумя timestamp.
/// Используется PowerShellClient для отслеживания изменений файлов от других пользователей.
/// </summary>
public class GetVfsEventsSinceQuery : IRequest<GetVfsEventsSinceResult>
{
    /// <summary>
    /// Начало окна (исключено из результата)
    /// </summary>
    public DateTime Since { get; init; }
    
    /// <summary>
    /// Максимальное количество событий в ответе
    /// </summary>
    public int MaxEvents { get; init; } = 1000;
}

/// <summary>
/// Результат запроса VFS событий
/// </summary>
public class GetVfsEventsSinceResult
{
    /// <summary>
    /// Список событий
    /// </summary>
    public List<VfsEventDto> Events { get; init; } = new();
    
    /// <summary>
    /// Есть ли ещё события (превышен MaxEvents)
    /// </summary>
    public bool HasMore { get; init; }
}

/// <summary>
/// DTO для события VFS
/// </summary>
public class VfsEventDto
{
    /// <summary>
    /// Путь затронутого файла/директории
    /// </summary>
    public string Path { get; init; } = string.Empty;
    
    /// <summary>
    /// Тип изменения: created, modified, deleted, moved, renamed
    /// </summary>
    public string ChangeType { get; init; } = string.Empty;
    
    /// <summary>
    /// Является ли путь директорией
    /// </summary>
    public bool IsDirectory { get; init; }
    
    /// <summary>
    /// Старый путь (заполняется только для moved/renamed)
    /// </summary>
    public string? OldPath { get; init; }
    
    /// <summary>
    /// Время события
    /// </summary>
    public DateTime OccurredAt { get; init; }
    
    /// <summary>
    /// GUID VFS Entry (если есть).
    /// Ссылка на VirtualEntry.Id — единственный надёжный способ инвалидации
    /// FileHandleTable на клиенте при изменениях (COW).
    /// </summary>
    public Guid? FileId { get; init; }
}

/// <summary>
/// Обработчик запроса VFS событий с окном (since, now].
/// В отличие от старого параметра since=0, не возвращает всю историю при первом обращении.
/// </summary>
public class GetVfsEventsSinceQueryHandler : IRequestHandler<GetVfsEventsSinceQuery, GetVfsEventsSinceResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetVfsEventsSinceQueryHandler> _logger;
    
    public GetVfsEventsSinceQueryHandler(
        IApplicationDbContext context,
        ILogger<GetVfsEventsSinceQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }
    
    public async Task<GetVfsEventsSinceResult> Handle(GetVfsEventsSinceQuery request, CancellationToken cancellationToken)
    {
        _logger.LogDebug("VFS_EVENT_LOG: Запрос событий с {Since:O}, MaxEvents={MaxEvents}",
            request.Since, request.MaxEvents);
        
        // Гарантируем UTC
        var since = DateTime.SpecifyKind(request.Since, DateTimeKind.Utc);
        
        // Ограничиваем MaxEvents сверху для предотвращения memory отказа
        var limit = Math.Min(request.MaxEvents, 1000);
        
        // The lower bound is exclusive, so a client can pass the OccurredAt of the last event it
        // received. When the limit cuts through a timestamp, every event with that timestamp is
        // returned so none are skipped on the next call.
        var events = await _context.VfsEventLogs
            .AsNoTracking()
            .Where(e => e.OccurredAt > since)
            .OrderBy(e => e.OccurredAt)
            .Take(limit + 1) // +1 для проверки HasMore
            .Select(e => new VfsEventDto
            {
                Path = e.Path,
                ChangeType = e.ChangeType,
                IsDirectory = e.IsDirectory,
                OldPath = e.OldPath,
                OccurredAt = e.OccurredAt,
                FileId = e.FileId
            })
            .ToListAsync(cancellationToken);
        
        // One extra row is fetched so HasMore can be known without a separate count query.
        // Example: limit 1000, 1001 rows fetched gives HasMore true, and 1000 are returned
        // (more if the last returned timestamp is shared with events beyond the limit).
        var hasMore = events.Count > limit;
        if (hasMore)
        {
            var cutOff = events[limit].OccurredAt;
            events = events.Take(limit).ToList();
            if (events.Count > 0 && events[events.Count - 1].OccurredAt == cutOff)
            {
                events.RemoveAll(e => e.OccurredAt == cutOff);
                events.AddRange(await _context.VfsEventLogs
                    .AsNoTracking()
                    .Where(e => e.OccurredAt == cutOff)
                    .Select(e => new VfsEventDto
                    {
                        Path = e.Path,
                        ChangeType = e.ChangeType,
                        IsDirectory = e.IsDirectory,
                        OldPath = e.OldPath,
                        OccurredAt = e.OccurredAt,
                        FileId = e.FileId
                    })
                    .ToListAsync(cancellationToken));
            }
        }
        
        _logger.LogInformation("VFS_EVENT_LOG: Возвращено {EventCount} событий с {Since:O}, HasMore={HasMore}",
            events.Count, request.Since, hasMore);
        
        return new GetVfsEventsSinceResult
        {
            Events = events,
            HasMore = hasMore
        };
    }
}
