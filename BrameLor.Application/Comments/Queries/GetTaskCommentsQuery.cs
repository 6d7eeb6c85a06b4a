/*
 * Returns one page of a task's top-level comments, with their reactions and optionally one level
 * of replies, as DTOs ordered oldest to newest. The handler first checks that the task exists and
 * returns an empty list if it does not. It then requires a current user who holds the "Просмотр
 * задач" permission on the task, and otherwise throws ForbiddenAccessException. It loads top-level
 * comments newest first, applies Offset and Limit, and reverses that page. Each comment then goes
 * through MapToDto, which maps replies without their own replies.
 */
using BrameLor.Application.Comments.Common;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Comments.Queries;

/// <summary>
/// Запрос для получения комментариев задачи.
/// </summary>
public class GetTaskCommentsQuery : IRequest<List<CommentDto>>
{
    public required Guid TaskId { get; init; }
    /// <summary>
    /// Counted from the newest top-level comment: Offset 50 with Limit 50 skips the 50 newest and
    /// returns the next 50 older ones.
    /// </summary>
    public int Offset { get; init; } = 0;
    /// <summary>
    /// Caps only top-level comments; replies attached to them do not count toward the limit.
    /// </summary>
    public int Limit { get; init; } = 50;
    /// <summary>
    /// When false, every returned DTO gets an empty reply list, although replies are still loaded
    /// by the query.
    /// </summary>
    public bool IncludeReplies { get; init; } = true;
}

public class GetTaskCommentsQueryHandler : IRequestHandler<GetTaskCommentsQuery, List<CommentDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly ILogger<GetTaskCommentsQueryHandler> _logger;

    public GetTaskCommentsQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ILogger<GetTaskCommentsQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _logger = logger;
    }

    public async Task<List<CommentDto>> Handle(GetTaskCommentsQuery request, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "📋 Получение комментариев для задачи {TaskId} (Limit: {Limit}, Offset: {Offset})",
            request.TaskId,
            request.Limit,
            request.Offset);

        // 🔍 Сначала проверяем, существует ли задача
        var taskExists = await _context.Tasks.AnyAsync(t => t.Id == request.TaskId, cancellationToken);

        // The existence check runs before authorization, so a nonexistent task id yields an empty
        // list even for an anonymous caller instead of NotFoundException.
        if (!taskExists)
        {
            _logger.LogDebug("📋 Задача {TaskId} не найдена, возвращаем пустой список комментариев", request.TaskId);
            return new List<CommentDto>();
        }

        // 🔐 Авторизация: Только для существующих задач проверяем права
        var userId = _currentUserService.UserId;
        // A request without a user id is refused outright rather than treated as a guest with no
        // permissions.
        if (userId.HasValue)
        {
            var hasPermission = await _taskAuthorizationService
                .HasPermissionForTaskAsync(userId.Value, request.TaskId, "Просмотр задач", cancellationToken);

            if (!hasPermission)
            {
                _logger.LogWarning(
                    "⛔ Пользователь {UserId} не имеет доступа к комментариям задачи {TaskId}",
                    userId.Value,
                    request.TaskId);
                throw new ForbiddenAccessException();
            }
        }
        else
        {
            // Если userId == null (анонимный пользователь), доступ запрещён
            throw new ForbiddenAccessException();
        }

        // Берём ПОСЛЕДНИЕ N комментариев, затем возвращаем их в ASC (старые сверху → новые снизу).
        var comments = await _context.Comments
            .Include(c => c.Author)
            .Include(c => c.Reactions)
            .ThenInclude(r => r.User)
            .Include(c => c.Replies)
            .ThenInclude(r => r.Author)
            .Include(c => c.Replies)
            .ThenInclude(r => r.Reactions)
            .ThenInclude(rr => rr.User)
            .Where(c => c.TaskId == request.TaskId && c.ParentCommentId == null)
            .OrderByDescending(c => c.CreatedAt)
            .Skip(request.Offset)
            .Take(request.Limit)
            .ToListAsync(cancellationToken);

        // Разворачиваем в ASC для UI: старые наверху, новые внизу.
        comments.Reverse();

        // By this point comments holds at most Limit items and is in ascending CreatedAt order.
        _logger.LogInformation(
            "✅ Найдено {Count} комментариев для задачи {TaskId} (хвост, ASC)",
            comments.Count,
            request.TaskId);

        // Because the reversal happened before mapping, the result is ascending: a page loaded as
        // 10:00, 09:00, 08:00 is returned as 08:00, 09:00, 10:00.
        return comments.Select(c => MapToDto(c, request.IncludeReplies)).ToList();
    }

    /// <summary>
    /// Builds one DTO and falls back to "Unknown" when an author or reaction user is not loaded.
    /// Replies are sorted by CreatedAt ascending and mapped with includeReplies false, which
    /// matches the query: it includes reply authors and reactions but never replies of replies, so
    /// nesting stops at one level.
    /// </summary>
    private CommentDto MapToDto(Domain.Entities.Comment comment, bool includeReplies)
    {
        // Преобразование реакций
        var reactions = comment.Reactions
            .Select(r => new CommentReactionDto(
                r.Id,
                r.CommentId,
                r.UserId,
                r.User?.FullName ?? "Unknown",
                r.ReactionType,
                r.CreatedAt))
            .ToList();

        // Преобразование ответов (рекурсивно)
        var replies = includeReplies
            ? comment.Replies
                .OrderBy(r => r.CreatedAt)
                .Select(r => MapToDto(r, false)) // Не загружаем ответы ответов
                .ToList()
            : new List<CommentDto>();

        return new CommentDto(
            comment.Id,
            comment.TaskId,
            comment.AuthorId,
            comment.Author?.FullName ?? "Unknown",
            comment.Content,
            comment.ParentCommentId,
            comment.CreatedAt,
            comment.UpdatedAt,
            comment.IsEdited,
            reactions,
            replies);
    }
}
