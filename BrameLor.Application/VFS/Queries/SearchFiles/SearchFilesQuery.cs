using BrameLor.Application.VFS.Common;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.VFS.Queries.SearchFiles;

/// <summary>
/// Query для поиска файлов
/// </summary>
public record SearchFilesQuery(string Query, Guid? ProjectId = default, string[]? FileExtensions = null, int From = 0, int Size = 20) : IRequest<Common.DTOs.FileSearchResult>
{
    /// <summary>
    /// Поисковый запрос
    /// </summary>
    public string Query { get; init; } = Query;

    /// <summary>
    /// Идентификатор проекта для фильтрации (опционально)
    /// </summary>
    public Guid? ProjectId { get; init; } = ProjectId;

    /// <summary>
    /// Список расширений файлов для фильтрации (например: [".pdf", ".docx", ".jpg"])
    /// </summary>
    public string[]? FileExtensions { get; init; } = FileExtensions;

    /// <summary>
    /// Количество результатов для пропуска (для пагинации)
    /// </summary>
    public int From { get; init; } = From;

    /// <summary>
    /// Максимальное количество возвращаемых результатов
    /// </summary>
    public int Size { get; init; } = Size;
}

/// <summary>
/// Handler для SearchFilesQuery
/// </summary>
public class SearchFilesQueryHandler : IRequestHandler<SearchFilesQuery, Common.DTOs.FileSearchResult>
{
    private readonly IFileSearchService _fileSearchService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<SearchFilesQueryHandler> _logger;

    public SearchFilesQueryHandler(
        IFileSearchService fileSearchService,
        ICurrentUserService currentUserService,
        ILogger<SearchFilesQueryHandler> logger)
    {
        _fileSearchService = fileSearchService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// From and Size are passed through unchecked. With the defaults 0 and 20 the first 20 hits
    /// come back, and From=40 gives the third page.
    /// </summary>
    public async Task<Common.DTOs.FileSearchResult> Handle(SearchFilesQuery request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId;

        _logger.LogDebug(
            "Выполняется поиск файлов пользователем {UserId}: query={Query}, projectId={ProjectId}",
            currentUserId, request.Query, request.ProjectId);

        // Any exception from the search service, cancellation included, is logged and becomes an
        // empty result. Callers cannot tell a failure from zero hits, and no exception reaches the
        // pipeline.
        try
        {
            var result = await _fileSearchService.SearchFilesAsync(
                request.Query,
                request.ProjectId,
                request.FileExtensions,
                request.From,
                request.Size,
                cancellationToken);

            _logger.LogDebug(
                "Поиск файлов завершен: найдено {TotalCount} результатов за {SearchTime} мс",
                result.TotalCount, result.SearchTimeMs);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при поиске файлов: {Query}", request.Query);
            
            // Возвращаем пустой результат вместо исключения
            return new Common.DTOs.FileSearchResult();
        }
    }
}
