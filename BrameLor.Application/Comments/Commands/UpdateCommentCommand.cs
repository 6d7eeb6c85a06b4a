/*
 * Replaces a comment's content for its author, after the same existence, permission and authorship
 * checks as the delete handler. The previous content is appended to a JSON edit history kept on
 * the comment. The history, new content, UpdatedAt and IsEdited are all set before a single
 * SaveChangesAsync, so they are saved together.
 */
using MediatR;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace BrameLor.Application.Comments.Commands;

/// <summary>
/// Команда для обновления комментария
/// </summary>
public class UpdateCommentCommand : IRequest<Unit>
{
    /// <summary>
    /// Идентификатор комментария
    /// </summary>
    public required Guid CommentId { get; init; }

    /// <summary>
    /// Новое содержимое комментария
    /// </summary>
    public required string Content { get; init; }
}

/// <summary>
/// Обработчик команды обновления комментария
/// </summary>
public class UpdateCommentCommandHandler : IRequestHandler<UpdateCommentCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    private readonly ILogger<UpdateCommentCommandHandler> _logger;

    public UpdateCommentCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        ILogger<UpdateCommentCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _logger = logger;
    }

    public async Task<Unit> Handle(UpdateCommentCommand request, CancellationToken cancellationToken)
    {
        // With no user id, UnauthorizedAccessException is thrown before the comment is loaded.
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("User not authorized");

        _logger.LogInformation("✏️ Пользователь {UserId} обновляет комментарий {CommentId}",
            currentUserId, request.CommentId);

        var comment = await _context.Comments
            .FirstOrDefaultAsync(c => c.Id == request.CommentId, cancellationToken);

        if (comment == null)
        {
            _logger.LogWarning("⚠️ Комментарий {CommentId} не найден", request.CommentId);
            throw new NotFoundException("Comment", request.CommentId);
        }

        // Проверяем доступ к задаче через систему разрешений
        var hasAccess = await _taskAuthorizationService.HasPermissionForTaskAsync(
            currentUserId, comment.TaskId, "Просмотр задач", cancellationToken);

        // Permission is checked against the task of the stored comment. Failing it and failing
        // authorship both throw ForbiddenAccessException.
        if (!hasAccess)
        {
            _logger.LogWarning(
                "⛔ Пользователь {UserId} не имеет доступа к задаче {TaskId} комментария {CommentId}",
                currentUserId, comment.TaskId, request.CommentId);
            throw new ForbiddenAccessException();
        }

        // Только автор может редактировать свой комментарий
        if (comment.AuthorId != currentUserId)
        {
            _logger.LogWarning(
                "⚠️ Пользователь {UserId} пытается редактировать чужой комментарий {CommentId}",
                currentUserId, request.CommentId);
            throw new ForbiddenAccessException();
        }

        // Сохраняем историю редактирования
        var editHistoryEntry = new
        {
            Timestamp = DateTime.UtcNow,
            UserId = currentUserId,
            PreviousContent = comment.Content
        };

        // EditHistory holds a JSON array. A null or empty value starts a new list, and the JSON
        // literal null also yields a new list through the ?? fallback. Text that is not valid JSON
        // makes Deserialize throw before the comment is changed.
        var editHistory = string.IsNullOrEmpty(comment.EditHistory)
            ? new List<object>()
            : JsonSerializer.Deserialize<List<object>>(comment.EditHistory) ?? new List<object>();

        // Existing entries come back as JsonElement values and are serialized again as they were,
        // so older entries keep their shape. After a first edit from "hi" to "hello", the array
        // holds one entry with Timestamp, UserId and PreviousContent "hi".
        editHistory.Add(editHistoryEntry);

        // Обновляем комментарий
        comment.Content = request.Content;
        // Важно: конвертируем в UTC
        comment.UpdatedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
        // IsEdited stays true from the first edit on, since nothing here resets it.
        comment.IsEdited = true;
        comment.EditHistory = JsonSerializer.Serialize(editHistory);

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("✅ Комментарий {CommentId} обновлен", request.CommentId);

        return Unit.Value;
    }
}
