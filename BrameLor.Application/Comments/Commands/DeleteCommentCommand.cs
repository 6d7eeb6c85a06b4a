/*
 * Deletes a comment, but only for its author and only while that author holds the view-tasks
 * permission on the comment's task. Checks run in order: user id, comment exists, permission,
 * authorship. Each failure throws before removal, so SaveChangesAsync runs only for a permitted
 * delete.
 */
using MediatR;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Comments.Commands;

/// <summary>
/// Команда для удаления комментария
/// </summary>
public class DeleteCommentCommand : IRequest<Unit>
{
    /// <summary>
    /// Идентификатор комментария
    /// </summary>
    public required Guid CommentId { get; init; }
}

/// <summary>
/// Обработчик команды удаления комментария
/// </summary>
public class DeleteCommentCommandHandler : IRequestHandler<DeleteCommentCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly ILogger<DeleteCommentCommandHandler> _logger;

    public DeleteCommentCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ILogger<DeleteCommentCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _logger = logger;
    }

    public async Task<Unit> Handle(DeleteCommentCommand request, CancellationToken cancellationToken)
    {
        // With no user id, UnauthorizedAccessException is thrown before the comment is loaded.
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("User not authorized");

        _logger.LogInformation("🗑️ Пользователь {UserId} удаляет комментарий {CommentId}",
            currentUserId, request.CommentId);

        var comment = await _context.Comments
            .FirstOrDefaultAsync(c => c.Id == request.CommentId, cancellationToken);

        // Existence is checked first, so an unknown id is reported as NotFound even to users who
        // lack access to the task.
        if (comment == null)
        {
            _logger.LogWarning("⚠️ Комментарий {CommentId} не найден", request.CommentId);
            throw new NotFoundException("Comment", request.CommentId);
        }

        // Проверяем доступ к задаче через систему разрешений
        var hasAccess = await _taskAuthorizationService.HasPermissionForTaskAsync(
            currentUserId, comment.TaskId, "Просмотр задач", cancellationToken);

        // The task id comes from the stored comment, not from the request.
        if (!hasAccess)
        {
            _logger.LogWarning(
                "⛔ Пользователь {UserId} не имеет доступа к задаче {TaskId} комментария {CommentId}",
                currentUserId, comment.TaskId, request.CommentId);
            throw new ForbiddenAccessException();
        }

        // Только автор может удалить комментарий
        if (comment.AuthorId != currentUserId)
        {
            // The permission failure and the authorship failure throw the same
            // ForbiddenAccessException and differ only in the log message.
            _logger.LogWarning(
                "⚠️ Пользователь {UserId} пытается удалить чужой комментарий {CommentId}",
                currentUserId, request.CommentId);
            throw new ForbiddenAccessException();
        }

        // Удаляем комментарий
        _context.Comments.Remove(comment);
        // The removal is written here, so a repeated request for the same id then fails with
        // NotFound at the lookup above.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("✅ Комментарий {CommentId} удален", request.CommentId);

        return Unit.Value;
    }
}
