/*
 * Creates a comment on a task for the signed-in user, then notifies the task's stakeholders and
 * publishes a mention event for each matched @word. Handle checks, in order, the user id, that the
 * task exists, the "Просмотр задач" permission, and, when a parent is given, that the parent
 * belongs to the same task. Any failed check throws before anything is written. The comment and an
 * activity entry are saved in one SaveChangesAsync call. Only after that do notifications and
 * mentions run, each inside its own try/catch, so their failures are logged and the saved comment
 * stands.
 */
using BrameLor.Application.Comments.Common;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using BrameLor.Domain.Events.TaskManagement;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace BrameLor.Application.Comments.Commands;

public class CreateCommentCommandHandler : IRequestHandler<CreateCommentCommand, CommentDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    /// <summary>
    /// Used here only to publish a UserMentionedInCommentEvent for each mention that resolves to a
    /// user.
    /// </summary>
    private readonly IMediator _mediator;
    /// <summary>
    /// Sends one task-comment notification for each recipient id.
    /// </summary>
    private readonly ICommunicationNotificationService _communicationNotifications;
    private readonly ILogger<CreateCommentCommandHandler> _logger;

    public CreateCommentCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService,
        IMediator mediator,
        ICommunicationNotificationService communicationNotifications,
        ILogger<CreateCommentCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
        _mediator = mediator;
        _communicationNotifications = communicationNotifications;
        _logger = logger;
    }

    /// <summary>
    /// Captures the word after each @; since \w does not match dots or the @ sign, a full email
    /// address is never captured whole, so the word is also matched with the part before the @.
    /// </summary>
    private static readonly Regex MentionRegex = new Regex(@"@(\w+)", RegexOptions.Compiled);

    public async Task<CommentDto> Handle(CreateCommentCommand request, CancellationToken cancellationToken)
    {
        // A null user id ends the request with UnauthorizedAccessException before any query runs.
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("User not authorized");

        _logger.LogInformation(
            "💬 Пользователь {UserId} создает комментарий к задаче {TaskId}",
            currentUserId, request.TaskId);

        // Проверяем существование задачи
        var task = await _context.Tasks
            .Include(t => t.Project)
            .FirstOrDefaultAsync(t => t.Id == request.TaskId, cancellationToken);

        // Project is included so its name can go into the activity entry. A missing task is
        // reported as NotFound before any permission check.
        if (task == null)
        {
            _logger.LogWarning("⚠️ Задача {TaskId} не найдена", request.TaskId);
            throw new NotFoundException("Task", request.TaskId);
        }

        // Проверяем доступ к задаче через систему разрешений
        var hasAccess = await _taskAuthorizationService.HasPermissionForTaskAsync(
            currentUserId, request.TaskId, "Просмотр задач", cancellationToken);

        // Adding a comment needs only the view-tasks permission string, the same one the update
        // and delete handlers check.
        if (!hasAccess)
        {
            _logger.LogWarning(
                "⛔ Пользователь {UserId} не имеет доступа к задаче {TaskId} для создания комментария",
                currentUserId, request.TaskId);
            throw new ForbiddenAccessException();
        }

        // Проверяем родительский комментарий, если указан
        if (request.ParentCommentId.HasValue)
        {
            // The parent must exist and belong to the same task, so a parent id taken from another
            // task fails the same way as an unknown id.
            var parentExists = await _context.Comments
                .AnyAsync(c => c.Id == request.ParentCommentId.Value && c.TaskId == request.TaskId,
                    cancellationToken);

            if (!parentExists)
            {
                _logger.LogWarning(
                    "⚠️ Родительский комментарий {CommentId} не найден в задаче {TaskId}",
                    request.ParentCommentId, request.TaskId);
                throw new NotFoundException("Comment", request.ParentCommentId.Value);
            }
        }

        // Создаем комментарий
        var comment = new Comment
        {
            Id = Guid.NewGuid(),
            TaskId = request.TaskId,
            AuthorId = currentUserId,
            Content = request.Content,
            ParentCommentId = request.ParentCommentId,
            // Важно: конвертируем в UTC
            CreatedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc),
            IsEdited = false
        };

        _context.Comments.Add(comment);

        // The preview keeps at most 100 characters. A 250-character comment becomes its first 100
        // characters plus "...", 103 in all, while one of exactly 100 characters passes unchanged.
        var commentPreview = request.Content.Length > 100
            ? request.Content.Substring(0, 100) + "..."
            : request.Content;
        // It is called before SaveChangesAsync with the same context, so anything it adds to that
        // context is saved together with the comment.
        Tasks.Common.TaskActivityWriter.WriteCommentAdded(
            _context,
            request.TaskId,
            currentUserId,
            commentPreview,
            task.Title,
            task.Project?.Name);

        // After this save the comment is stored, and nothing later in the method removes it.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "✅ Комментарий {CommentId} создан для задачи {TaskId}",
            comment.Id, request.TaskId);

        // Уведомление всем участникам задачи (кроме автора комментария).
        try
        {
            // If the author row is missing, notifications fall back to the name "Пользователь".
            var author = await _context.Users.AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == currentUserId, cancellationToken);
            var authorName = author?.FullName ?? "Пользователь";

            // Recipients come from the helper, given the task creator and the commenter's id, and
            // one notification is sent per returned id, one after another.
            var recipientIds = await Tasks.Common.TaskStakeholderNotificationHelper.GetRecipientUserIdsAsync(
                _context, request.TaskId, task.CreatedById, currentUserId, cancellationToken);
            foreach (var recipientUserId in recipientIds)
            {
                await _communicationNotifications.SendTaskCommentAddedNotificationAsync(
                    request.TaskId,
                    recipientUserId,
                    task.Title,
                    authorName,
                    cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // An error from the author lookup, the recipient lookup or any send stops the
            // remaining sends but is only logged, so the request still succeeds.
            _logger.LogError(ex, "❌ Ошибка уведомлений о комментарии к задаче {TaskId}", request.TaskId);
        }

        // Парсим упоминания и публикуем события
        var mentions = ParseMentions(request.Content);
        // Mentions are parsed from the raw content: "@ivan.petrov, see @anna" yields "ivan" and
        // "anna". Distinct is case-sensitive, so "@Anna" and "@anna" stay two entries.
        if (mentions.Any())
        {
            _logger.LogInformation(
                "📢 Найдены упоминания пользователей: {Mentions}",
                string.Join(", ", mentions));
            
            foreach (var username in mentions)
            {
                // Each mention has its own try/catch, so a failed lookup or publish for one name
                // is logged and the loop moves on to the next.
                try
                {
                    // Находим пользователя по email целиком, иначе по части email до @
                    var lower = username.ToLower();
                    // Both sides are lowercased. The fallback matches emails that start with the
                    // word plus "@", so "anna" finds an address whose local part is anna, and
                    // FirstOrDefaultAsync takes a single user if several match.
                    var mentionedUser = await _context.Users
                        .FirstOrDefaultAsync(u => u.Email.ToLower() == lower, cancellationToken)
                        ?? await _context.Users
                        .FirstOrDefaultAsync(u => u.Email.ToLower().StartsWith(lower + "@"), cancellationToken);
                    if (mentionedUser != null)
                    {
                        _logger.LogInformation(
                            "📨 Публикация события UserMentionedInCommentEvent: User={UserId}, Comment={CommentId}",
                            mentionedUser.Id, comment.Id);

                        // Публикуем событие упоминания через MediatR
                        var mentionEvent = new UserMentionedInCommentEvent
                        {
                            CommentId = comment.Id,
                            TaskId = request.TaskId,
                            MentionedUserId = mentionedUser.Id,
                            MentionedByUserId = currentUserId,
                            CommentContent = request.Content,
                            TaskTitle = task.Title
                        };

                        // Publish awaits the event's handlers, so an exception thrown by them
                        // lands in the catch below.
                        await _mediator.Publish(mentionEvent, cancellationToken);
                        _logger.LogInformation(
                            "✅ Событие UserMentionedInCommentEvent опубликовано для пользователя {UserId}",
                            mentionedUser.Id);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "⚠️ Пользователь @{Username} не найден",
                            username);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "❌ Ошибка при обработке упоминания @{Username}",
                        username);
                }
            }
        }

        // Загружаем данные автора
        var authorData = await _context.Users
            .FirstOrDefaultAsync(u => u.Id == currentUserId, cancellationToken);

        // The returned DTO carries the new comment with empty reaction and reply lists. A missing
        // author row shows as "Unknown".
        return new CommentDto(
            comment.Id,
            comment.TaskId,
            comment.AuthorId,
            authorData?.FullName ?? "Unknown",
            comment.Content,
            comment.ParentCommentId,
            comment.CreatedAt,
            comment.UpdatedAt,
            comment.IsEdited,
            new List<CommentReactionDto>(),
            new List<CommentDto>()
        );
    }

    /// <summary>
    /// Returns the captured words in order of first appearance, with exact duplicates removed.
    /// Content with no @ gives an empty list.
    /// </summary>
    private static List<string> ParseMentions(string content)
    {
        var matches = MentionRegex.Matches(content);
        return matches
            .Select(m => m.Groups[1].Value)
            .Distinct()
            .ToList();
    }
}
