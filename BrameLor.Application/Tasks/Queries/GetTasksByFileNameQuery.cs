using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Tasks.Queries;

/// <summary>
/// Запрос на получение задач, к которым прикреплён файл с указанным именем
/// Поиск выполняется по имени файла без расширения, без учёта регистра
/// </summary>
public record GetTasksByFileNameQuery(
    string FileName,
    bool HasExtension = true
) : IRequest<List<TaskFileMatchDto>>;

/// <summary>
/// Finds open tasks the current user may access that have a file whose name matches the query, with
/// one entry per task.
/// </summary>
public class GetTasksByFileNameQueryHandler : IRequestHandler<GetTasksByFileNameQuery, List<TaskFileMatchDto>>
{
    /// <summary>
    /// Tasks with this status are excluded from the search.
    /// </summary>
    private const int CompletedStatusId = 4;

    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly ILogger<GetTasksByFileNameQueryHandler> _logger;

    public GetTasksByFileNameQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ILogger<GetTasksByFileNameQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _logger = logger;
    }

    public async Task<List<TaskFileMatchDto>> Handle(GetTasksByFileNameQuery request, CancellationToken cancellationToken)
    {
        // The user check runs before the input check, so an unauthenticated call throws even when
        // the name is blank.
        var userId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("User not authorized");

        if (string.IsNullOrWhiteSpace(request.FileName))
            return new List<TaskFileMatchDto>();

        var queryName = request.FileName.Trim();
        _logger.LogDebug("Поиск задач по файлу {FileName} для пользователя {UserId}", queryName, userId);

        // Извлекаем имя без расширения для поиска связей (без учёта регистра)
        var searchTerm = request.HasExtension
            ? Path.GetFileNameWithoutExtension(queryName)
            : queryName;

        // Stripping the extension can leave nothing. For ".gitignore", GetFileNameWithoutExtension
        // returns an empty string, so the full name is used instead.
        if (string.IsNullOrWhiteSpace(searchTerm))
            searchTerm = queryName;

        // Поиск TaskFile, к файлу которых прикреплён файл с именем, совпадающим с запросом (по имени без расширения).
        // Только задачи НЕ выполненные (статус != "Выполнено"; задачи «Ожидает» остаются).
        // Берём больше записей (200), т.к. после фильтрации по имени и доступу останется меньше.
        var taskFiles = await _context.TaskFiles
            .AsNoTracking()
            .Include(tf => tf.File)
            .Include(tf => tf.Task)
                .ThenInclude(t => t.Project)
            .Include(tf => tf.Task)
                .ThenInclude(t => t.Status)
            .Where(tf => tf.File != null && tf.Task != null && tf.Task.StatusId != CompletedStatusId)
            .Where(tf => tf.File!.Name.Contains(searchTerm))
            .OrderByDescending(tf => tf.AttachedAt)
            .Take(200)
            .ToListAsync(cancellationToken);

        var result = new List<TaskFileMatchDto>();
        foreach (var tf in taskFiles)
        {
            if (tf.File == null || tf.Task == null)
                continue;
            if (!FileNameMatchingHelper.MatchesFileName(tf.File.Name, queryName, request.HasExtension))
                continue;
            // Access is checked per candidate, so there can be up to 200 calls.
            if (!await _taskAuthorizationService.HasAccessToTaskAsync(userId, tf.TaskId, cancellationToken))
                continue;

            result.Add(new TaskFileMatchDto
            {
                TaskId = tf.TaskId,
                TaskTitle = tf.Task.Title,
                TaskReadableId = tf.Task.ReadableId,
                ProjectId = tf.Task.ProjectId,
                ProjectName = tf.Task.Project?.Name,
                FileId = tf.FileId,
                FileName = tf.File.Name,
                VirtualPath = tf.File.Path,
                AttachedAt = tf.AttachedAt,
            });
        }

        // Убираем дубликаты: одна и та же задача может быть в списке несколько раз (разные файлы с тем же именем)
        return result
            .GroupBy(x => x.TaskId)
            .Select(g => g.First())
            .OrderByDescending(x => x.AttachedAt)
            .ToList();
    }
}
