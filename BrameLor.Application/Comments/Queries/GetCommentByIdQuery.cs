/*
 * Looks up one comment by id in a single query, loading its author, its reactions with their
 * users, and its direct replies with their authors and reactions. An unknown id yields null. A
 * found comment is returned only if the current user holds the "Просмотр задач" permission on the
 * comment's task; otherwise ForbiddenAccessException is thrown. The entity is then flattened into
 * a CommentDto whose replies carry their reactions but an empty reply list, so nesting stops at
 * one level.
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
/// MediatR request naming the comment to fetch; CommentId is required, so it must be set when the
/// query is created.
/// </summary>
public class GetCommentByIdQuery : IRequest<CommentDto>
{
    public required Guid CommentId { get; init; }
}

public class GetCommentByIdQueryHandler : IRequestHandler<GetCommentByIdQuery, CommentDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly ILogger<GetCommentByIdQueryHandler> _logger;

    public GetCommentByIdQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ILogger<GetCommentByIdQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _logger = logger;
    }

    public async Task<CommentDto?> Handle(GetCommentByIdQuery request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("🔍 Получение комментария {CommentId}", request.CommentId);

        // Replies is included twice because each ThenInclude chain extends a single path: the
        // first loads reply authors, the second loads reply reactions and their users. Replies of
        // replies are not loaded.
        var comment = await _context.Comments
            .Include(c => c.Author)
            .Include(c => c.Reactions)
            .ThenInclude(r => r.User)
            .Include(c => c.Replies)
            .ThenInclude(r => r.Author)
            .Include(c => c.Replies)
            .ThenInclude(r => r.Reactions)
            .ThenInclude(rr => rr.User)
            .FirstOrDefaultAsync(c => c.Id == request.CommentId, cancellationToken);

        if (comment == null)
        {
            _logger.LogWarning("⚠️ Комментарий {CommentId} не найден", request.CommentId);
            return null;
        }

        // 🔐 Авторизация: комментарий видит только тот, кто может просматривать его задачу
        var userId = _currentUserService.UserId;
        // The lookup runs before this check. So an unknown id returns null even with no signed-in
        // user, while an existing comment requested without a user id throws.
        if (!userId.HasValue || !await _taskAuthorizationService
                .HasPermissionForTaskAsync(userId.Value, comment.TaskId, "Просмотр задач", cancellationToken))
        {
            throw new ForbiddenAccessException();
        }

        _logger.LogInformation("✅ Комментарий {CommentId} найден", request.CommentId);

        // A reaction whose User is not loaded or is null shows "Unknown" as its name.
        var reactions = comment.Reactions
            .Select(r => new CommentReactionDto(
                r.Id,
                r.CommentId,
                r.UserId,
                r.User?.FullName ?? "Unknown",
                r.ReactionType,
                r.CreatedAt))
            .ToList();

        // Replies are ordered oldest first by CreatedAt. Each gets an empty Replies list because
        // deeper levels were never queried.
        var replies = comment.Replies
            .OrderBy(r => r.CreatedAt)
            .Select(r => new CommentDto(
                r.Id,
                r.TaskId,
                r.AuthorId,
                r.Author?.FullName ?? "Unknown",
                r.Content,
                r.ParentCommentId,
                r.CreatedAt,
                r.UpdatedAt,
                r.IsEdited,
                r.Reactions.Select(rr => new CommentReactionDto(
                    rr.Id,
                    rr.CommentId,
                    rr.UserId,
                    rr.User?.FullName ?? "Unknown",
                    rr.ReactionType,
                    rr.CreatedAt)).ToList(),
                new List<CommentDto>()))
            .ToList();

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
