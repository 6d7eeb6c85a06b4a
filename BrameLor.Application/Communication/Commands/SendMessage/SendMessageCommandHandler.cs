/*
 * Handles a MediatR request that posts a chat message. It checks that the caller may write to the
 * chat, deduplicates and validates file attachments, saves the message and then its attachment
 * rows, and publishes a mention event for each user named with @ in the text. Project chats (Type
 * "Project" with a non-empty RelatedEntityId) are gated by a project permission and other chats by
 * a ChatMembers row. Only project chats accept attachments, and each file must belong to that
 * project. Mention handling runs after both saves and logs per-token errors instead of throwing,
 * so the stored message stands. The result is a MessageDto built from the saved message, the
 * sender's name and the attachment inputs in their submitted order.
 */
using System.Text.RegularExpressions;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Communication.Configuration;
using BrameLor.Application.Communication.Common;
using BrameLor.Domain.Entities;
using BrameLor.Domain.Events.Communication;
using FluentValidation.Results;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BrameLor.Application.Communication.Commands.SendMessage;

/// <summary>
/// Instances keep no per-request state; each Handle call builds its own lists and dictionaries.
/// </summary>
public class SendMessageCommandHandler : IRequestHandler<SendMessageCommand, MessageDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IProjectAuthorizationService _projectAuthorizationService;
    private readonly IMediator _mediator;
    private readonly ILogger<SendMessageCommandHandler> _logger;
    private readonly ChatSettings _chatSettings;

    private static readonly Regex MentionRegex = new(@"@([a-zA-Z0-9_.]+)", RegexOptions.Compiled);

    public SendMessageCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService,
        IMediator mediator,
        ILogger<SendMessageCommandHandler> logger,
        IOptions<ChatSettings> chatSettings)
    {
        _context = context;
        _currentUserService = currentUserService;
        _projectAuthorizationService = projectAuthorizationService;
        _mediator = mediator;
        _logger = logger;
        // Settings are read once here, so MaxAttachmentsPerMessage is fixed for the life of this
        // handler instance.
        _chatSettings = chatSettings.Value;
    }

    /// <summary>
    /// Checks run in a fixed order before anything is written: caller identity, chat existence,
    /// write access, attachment count, non-empty content, attachment eligibility, then the parent
    /// message. Any failure throws and nothing is saved.
    /// </summary>
    public async Task<MessageDto> Handle(SendMessageCommand request, CancellationToken cancellationToken)
    {
        // A missing user id fails before any database query is made.
        var currentUserIdOrNull = _currentUserService.UserId;
        if (!currentUserIdOrNull.HasValue)
        {
            throw new UnauthorizedAccessException("User not authorized");
        }
        var currentUserId = currentUserIdOrNull.Value;

        _logger.LogInformation("💬 Пользователь {UserId} отправляет сообщение в чат {ChatId}", currentUserId, request.ChatId);

        // Проверка существования чата
        var chat = await _context.Chats
            .FirstOrDefaultAsync(c => c.Id == request.ChatId, cancellationToken);

        if (chat == null)
        {
            _logger.LogWarning("⚠️ Чат {ChatId} не найден", request.ChatId);
            throw new NotFoundException("Chat", request.ChatId);
        }

        // Проверка прав на отправку сообщения:
        // 1. Для чатов проекта - проверяем наличие разрешения "Просмотр проектов" в проекте
        // 2. Для внутренних чатов - проверяем членство в чате
        bool isMember = false;

        // A project chat whose RelatedEntityId is null or Guid.Empty does not take this branch and
        // falls back to the chat-membership check below.
        if (chat.Type == "Project" && chat.RelatedEntityId.HasValue && chat.RelatedEntityId.Value != Guid.Empty)
        {
            // Для чатов проекта проверяем разрешение "Просмотр проектов" в проекте.
            isMember = await _projectAuthorizationService.HasPermissionAsync(
                currentUserId,
                chat.RelatedEntityId.Value,
                "Просмотр проектов",
                cancellationToken);

            if (!isMember)
            {
                _logger.LogWarning("⚠️ Пользователь {UserId} не имеет разрешения «Просмотр проектов» в проекте {ProjectId}", currentUserId, chat.RelatedEntityId);
            }
        }
        else
        {
            // Для внутренних чатов проверяем членство в чате
            isMember = await _context.ChatMembers
                .AnyAsync(cm => cm.ChatId == request.ChatId && cm.UserId == currentUserId, cancellationToken);

            if (!isMember)
            {
                _logger.LogWarning("⚠️ Пользователь {UserId} не является участником чата {ChatId}", currentUserId, request.ChatId);
            }
        }

        // Both branches end here, so the caller gets the same ForbiddenAccessException whichever
        // check failed; only the log tells them apart.
        if (!isMember)
        {
            throw new ForbiddenAccessException();
        }

        // Null content becomes an empty string, so a message of only whitespace counts as empty.
        var trimmedContent = request.Content?.Trim() ?? string.Empty;
        var attachmentInputs = new List<ChatAttachmentInput>();
        var seenFileIds = new HashSet<Guid>();
        // Skips Guid.Empty ids and repeats, keeping the first occurrence. Inputs A, A, Empty, B
        // yield A then B, and that order later becomes SortOrder.
        foreach (var a in request.Attachments ?? Array.Empty<ChatAttachmentInput>())
        {
            if (a.FileId == Guid.Empty || !seenFileIds.Add(a.FileId))
            {
                continue;
            }

            attachmentInputs.Add(a);
        }

        var maxAtt = _chatSettings.MaxAttachmentsPerMessage;
        // The limit applies after deduplication: with a maximum of 5, six copies of one file pass
        // but six distinct files fail.
        if (attachmentInputs.Count > maxAtt)
        {
            throw new ValidationException(new[]
            {
                new ValidationFailure("Attachments", $"Не более {maxAtt} файлов на одно сообщение.")
            });
        }

        // A message needs either text or at least one attachment; attachments alone are enough.
        if (string.IsNullOrEmpty(trimmedContent) && attachmentInputs.Count == 0)
        {
            throw new ValidationException(new[]
            {
                new ValidationFailure("Content", "Введите текст сообщения или прикрепите файл.")
            });
        }

        var fileById = new Dictionary<Guid, BrameLor.Domain.Entities.File>();
        if (attachmentInputs.Count > 0)
        {
            // Uses the same project-chat condition as the access check, so a non-project chat with
            // attachments is rejected here only after the count and content checks have passed.
            if (chat.Type != "Project" || !chat.RelatedEntityId.HasValue || chat.RelatedEntityId.Value == Guid.Empty)
            {
                throw new ValidationException(new[]
                {
                    new ValidationFailure("Attachments", "Вложения разрешены только в обсуждении проекта.")
                });
            }

            var ids = attachmentInputs.Select(a => a.FileId).ToList();
            // One query loads all requested files. AsNoTracking suffices because the rows are only
            // read for ProjectId, Name and Path.
            var files = await _context.Files.AsNoTracking()
                .Where(f => ids.Contains(f.Id))
                .ToListAsync(cancellationToken);
            fileById = files.ToDictionary(f => f.Id);

            foreach (var att in attachmentInputs)
            {
                // A single unknown id fails the whole message with NotFoundException before
                // anything is saved.
                if (!fileById.TryGetValue(att.FileId, out var dbFile))
                {
                    _logger.LogWarning("⚠️ Прикреплённый файл {FileId} не найден", att.FileId);
                    throw new NotFoundException("FileEntity", att.FileId);
                }

                // The null-forgiving operator relies on the guard above, which already threw when
                // RelatedEntityId was missing.
                if (dbFile.ProjectId != chat.RelatedEntityId!.Value)
                {
                    _logger.LogWarning(
                        "⚠️ Файл {FileId} не принадлежит проекту чата {ProjectId}",
                        att.FileId,
                        chat.RelatedEntityId);
                    throw new ValidationException(new[]
                    {
                        new ValidationFailure(
                            "Attachments",
                            "Один из файлов не относится к этому проекту.")
                    });
                }
            }
        }

        // Если это ответ на сообщение, получаем SentAt родительского сообщения для составного ключа
        DateTime? parentMessageSentAt = null;
        if (request.ParentMessageId.HasValue)
        {
            // The parent must exist in this same chat; an id from another chat yields null and
            // throws below. Casting to DateTime? lets FirstOrDefaultAsync return null instead of
            // DateTime's default value.
            parentMessageSentAt = await _context.ChatMessages
                .Where(m => m.Id == request.ParentMessageId.Value && m.ChatId == request.ChatId)
                .Select(m => (DateTime?)m.SentAt)
                .FirstOrDefaultAsync(cancellationToken);

            if (parentMessageSentAt == null)
            {
                _logger.LogWarning("⚠️ Родительское сообщение {MessageId} не найдено в чате {ChatId}", request.ParentMessageId, request.ChatId);
                throw new NotFoundException(nameof(ChatMessage), request.ParentMessageId.Value);
            }
        }

        // Создание сообщения
        var sentAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
        // The timestamp is taken once and tagged as UTC. The attachment rows below copy it as
        // MessageSentAt, so both sides of the link hold the same value.
        var message = new ChatMessage
        {
            ChatId = request.ChatId,
            UserId = currentUserId,
            Content = trimmedContent,
            ParentMessageId = request.ParentMessageId,
            ParentMessageSentAt = parentMessageSentAt,
            SentAt = sentAt,
            IsRead = false
        };

        _context.ChatMessages.Add(message);
        // The message is saved on its own first because the attachment rows need message.Id, which
        // this code reads only after this save.
        await _context.SaveChangesAsync(cancellationToken);

        if (attachmentInputs.Count > 0)
        {
            // SortOrder counts from 0 in the deduplicated input order.
            var order = 0;
            foreach (var att in attachmentInputs)
            {
                var ent = fileById[att.FileId];
                // A blank or whitespace DisplayName falls back to the stored file name; otherwise
                // the trimmed input is kept. The returned DTO repeats this rule, so the response
                // matches the saved rows.
                var displayName = string.IsNullOrWhiteSpace(att.DisplayName)
                    ? ent.Name
                    : att.DisplayName!.Trim();
                _context.ChatMessageAttachments.Add(new ChatMessageAttachment
                {
                    Id = Guid.NewGuid(),
                    MessageId = message.Id,
                    MessageSentAt = message.SentAt,
                    FileId = att.FileId,
                    DisplayName = displayName,
                    SortOrder = order++
                });
            }

            await _context.SaveChangesAsync(cancellationToken);
        }

        _logger.LogInformation("✅ Сообщение {MessageId} отправлено в чат {ChatId}", message.Id, request.ChatId);

        // Mentions are processed only after both saves, so every published event refers to a
        // message that is already stored.
        var mentionNames = ParseMentions(trimmedContent);
        var mentionedUserIds = new List<long>();

        if (mentionNames.Count > 0)
        {
            _logger.LogInformation("📢 Найдены упоминания пользователей: {Mentions}", string.Join(", ", mentionNames));

            // Content longer than 100 characters is cut to its first 100 plus "...", so a
            // 150-character text gives a 103-character preview.
            var messagePreview = trimmedContent.Length > 100
                ? trimmedContent.Substring(0, 100) + "..."
                : trimmedContent;

            foreach (var mentionToken in mentionNames)
            {
                try
                {
                    // The token all, in any letter case, notifies everyone in the chat instead of
                    // looking up a single user.
                    if (string.Equals(mentionToken, "all", StringComparison.OrdinalIgnoreCase))
                    {
                        var recipientIds = await ResolveAllMentionRecipientIdsAsync(
                            chat,
                            currentUserId,
                            cancellationToken);

                        _logger.LogInformation(
                            "📢 @all: уведомляем {Count} получателей чата {ChatId} (тип={ChatType}, без отправителя {SenderId})",
                            recipientIds.Count,
                            request.ChatId,
                            chat.Type,
                            currentUserId);

                        foreach (var recipientId in recipientIds)
                        {
                            await PublishMentionIfNewAsync(
                                mentionedUserIds,
                                recipientId,
                                message.Id,
                                request.ChatId,
                                currentUserId,
                                chat.Name,
                                messagePreview,
                                cancellationToken);
                        }

                        // Skips the single-user lookup for this token.
                        continue;
                    }

                    var user = await ResolveMentionedUserAsync(mentionToken, cancellationToken);

                    if (user != null)
                    {
                        await PublishMentionIfNewAsync(
                            mentionedUserIds,
                            user.Id,
                            message.Id,
                            request.ChatId,
                            currentUserId,
                            chat.Name,
                            messagePreview,
                            cancellationToken);
                    }
                    else
                    {
                        _logger.LogWarning("⚠️ Пользователь по токену @{Token} не найден", mentionToken);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one token is logged and the loop moves on, so other mentions
                    // are still published and the send itself still succeeds.
                    _logger.LogError(ex, "❌ Ошибка при обработке упоминания @{Token}", mentionToken);
                }
            }
        }

        // Загрузка данных для возврата
        var currentUser = await _context.Users
            .FirstOrDefaultAsync(u => u.Id == currentUserId, cancellationToken);

        // Holds the virtual path of each loaded file. It is empty when there were no attachments,
        // as is the Attachments list built below.
        var pathByFileId = fileById.ToDictionary(kv => kv.Key, kv => kv.Value.Path);

        // MentionedUserIds lists each notified user once, in the order their events were
        // published.
        return new MessageDto
        {
            Id = message.Id,
            ChatId = message.ChatId,
            UserId = message.UserId,
            UserName = currentUser?.FullName ?? "Unknown",
            Content = message.Content ?? string.Empty,
            ParentMessageId = message.ParentMessageId,
            SentAt = message.SentAt,
            IsRead = message.IsRead,
            MentionedUserIds = mentionedUserIds,
            Attachments = attachmentInputs.Select(inp =>
            {
                var ent = fileById[inp.FileId];
                var displayName = string.IsNullOrWhiteSpace(inp.DisplayName)
                    ? ent.Name
                    : inp.DisplayName.Trim();
                return new ChatMessageAttachmentDto
                {
                    FileId = inp.FileId,
                    FileName = displayName,
                    VirtualPath = pathByFileId.TryGetValue(inp.FileId, out var p) ? p : null
                };
            }).ToList()
        };
    }

    /// <summary>Уникальные упоминания в порядке первого появления: @user, @all и т.д.</summary>
    private static List<string> ParseMentions(string content)
    {
        // Distinct ignores case and keeps the first spelling, so "@Ivan hi @ivan @ALL" gives
        // ["Ivan", "ALL"].
        var matches = MentionRegex.Matches(content);
        return matches.Select(m => m.Groups[1].Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private async Task PublishMentionIfNewAsync(
        List<long> mentionedUserIds,
        long mentionedUserId,
        Guid messageId,
        Guid chatId,
        long mentionedByUserId,
        string? chatName,
        string messagePreview,
        CancellationToken cancellationToken)
    {
        if (mentionedUserIds.Contains(mentionedUserId))
        {
            return;
        }

        // The id is recorded before publishing, so if Publish throws, a later token does not try
        // that user again.
        mentionedUserIds.Add(mentionedUserId);

        _logger.LogInformation(
            "📨 Публикация события UserMentionedInMessageEvent: User={UserId}, Message={MessageId}",
            mentionedUserId,
            messageId);

        var mentionEvent = new UserMentionedInMessageEvent
        {
            MessageId = messageId,
            ChatId = chatId,
            MentionedUserId = mentionedUserId,
            MentionedByUserId = mentionedByUserId,
            ChatName = chatName,
            MessagePreview = messagePreview
        };

        // MediatR hands the event to its registered notification handlers. An exception from them
        // propagates to the per-token catch in Handle.
        await _mediator.Publish(mentionEvent, cancellationToken);

        _logger.LogInformation("✅ Событие UserMentionedInMessageEvent опубликовано для пользователя {UserId}", mentionedUserId);
    }

    /// <summary>
    /// For a project chat (Type compared ignoring case), recipients are the project members plus
    /// the project manager. For any other chat, they are the chat's member rows. The sender is
    /// excluded in both cases.
    /// </summary>
    private async Task<List<long>> ResolveAllMentionRecipientIdsAsync(
        Chat chat,
        long senderUserId,
        CancellationToken cancellationToken)
    {
        if (string.Equals(chat.Type, "Project", StringComparison.OrdinalIgnoreCase)
            && chat.RelatedEntityId is { } projectId
            && projectId != Guid.Empty)
        {
            // The HashSet merges a manager who is also a member into one entry. For members 1, 2,
            // 3, manager 4 and sender 2, the result holds 1, 3 and 4 in no guaranteed order.
            var ids = new HashSet<long>();

            var memberIds = await _context.ProjectMembers.AsNoTracking()
                .Where(pm => pm.ProjectId == projectId)
                .Select(pm => pm.UserId)
                .ToListAsync(cancellationToken);

            foreach (var userId in memberIds)
            {
                ids.Add(userId);
            }

            // Casting to long? makes a missing project return null rather than 0, so no zero id is
            // added.
            var managerId = await _context.Projects.AsNoTracking()
                .Where(p => p.Id == projectId)
                .Select(p => (long?)p.ManagerId)
                .FirstOrDefaultAsync(cancellationToken);

            if (managerId.HasValue)
            {
                ids.Add(managerId.Value);
            }

            // Removing the sender last also drops them when they are the manager.
            ids.Remove(senderUserId);
            return ids.ToList();
        }

        // The sender is filtered out in the query here rather than afterwards.
        var chatMemberIds = await _context.ChatMembers.AsNoTracking()
            .Where(cm => cm.ChatId == chat.Id && cm.UserId != senderUserId)
            .Select(cm => cm.UserId)
            .ToListAsync(cancellationToken);

        return chatMemberIds;
    }

    /// <summary>
    /// Поиск пользователя по токену из @… без подстановки «хвоста строки»:
    /// иначе «@ФИО текст» даёт username «ФИО текст» и совпадение по EndsWith с любым ФИО.
    /// </summary>
    private async Task<User?> ResolveMentionedUserAsync(string token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        var trimmed = token.Trim();
        var lower = trimmed.ToLowerInvariant();

        var byEmail = await _context.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Email.ToLower() == lower, cancellationToken);

        if (byEmail != null)
        {
            return byEmail;
        }

        return await _context.Users
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.Email.ToLower().StartsWith(lower + "@"), cancellationToken);
    }
}
