/*
 * Returns one page of a chat's message history to the current user. Pages are counted from the
 * newest messages, but the messages inside each page run oldest to newest. The handler loads the
 * chat, decides access, then pages the messages and resolves the file paths of their attachments
 * before mapping. Access works like this: project chats defer to the project's permission, and
 * other chats require membership. Unlike the lookup by entity, a missing chat throws
 * NotFoundException and a refused user throws ForbiddenAccessException.
 */
using BrameLor.Application.Communication.Common;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Communication.Queries.GetChatMessages;

/// <summary>
/// Обработчик запроса истории сообщений чата
/// </summary>
public class GetChatMessagesQueryHandler : IRequestHandler<GetChatMessagesQuery, List<MessageDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IProjectAuthorizationService _projectAuthorizationService;
    private readonly ILogger<GetChatMessagesQueryHandler> _logger;

    public GetChatMessagesQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService,
        ILogger<GetChatMessagesQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _projectAuthorizationService = projectAuthorizationService;
        _logger = logger;
    }

    public async Task<List<MessageDto>> Handle(GetChatMessagesQuery request, CancellationToken cancellationToken)
    {
        // An absent user id throws before anything is read from the database.
        var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("User not authorized");

        _logger.LogInformation("💬 Пользователь {UserId} запрашивает историю чата {ChatId} (limit: {Limit}, offset: {Offset})",
            currentUserId, request.ChatId, request.Limit, request.Offset);

        // Проверяем существование чата
        var chat = await _context.Chats
            .FirstOrDefaultAsync(c => c.Id == request.ChatId, cancellationToken);

        if (chat == null)
        {
            _logger.LogWarning("⚠️ Чат {ChatId} не найден", request.ChatId);
            throw new NotFoundException(nameof(Chat), request.ChatId);
        }

        bool canAccess;
        // The project rule applies only when Type is "Project" and RelatedEntityId holds a
        // non-empty Guid. A project chat without such an id falls back to the membership check.
        // The project id comes from the stored chat row, not from the request.
        if (chat.Type == "Project" && chat.RelatedEntityId is { } projectId && projectId != Guid.Empty)
        {
            canAccess = await _projectAuthorizationService.HasPermissionAsync(
                currentUserId,
                projectId,
                "Просмотр проектов",
                cancellationToken);

            if (!canAccess)
            {
                _logger.LogWarning(
                    "⚠️ Пользователь {UserId} не имеет разрешения «Просмотр проектов» в проекте {ProjectId}",
                    currentUserId,
                    chat.RelatedEntityId);
            }
        }
        else
        {
            // Membership is checked with its own query because the chat above was loaded without
            // its members.
            canAccess = await _context.ChatMembers
                .AnyAsync(cm => cm.ChatId == request.ChatId && cm.UserId == currentUserId, cancellationToken);

            if (!canAccess)
            {
                _logger.LogWarning("⚠️ Пользователь {UserId} не является участником чата {ChatId}",
                    currentUserId, request.ChatId);
            }
        }

        if (!canAccess)
        {
            throw new ForbiddenAccessException();
        }

        // Запрос сообщений
        var query = _context.ChatMessages
            .Where(m => m.ChatId == request.ChatId);

        // Если указана дата - загружаем старые сообщения
        if (request.BeforeDate.HasValue)
        {
            // BeforeDate is exclusive: a message sent at exactly that instant is left out. So
            // passing the SentAt of the oldest message already held does not return that message
            // again.
            query = query.Where(m => m.SentAt < request.BeforeDate.Value);
        }

        // Sorting newest first before Skip and Take picks pages from the recent end. For example,
        // with 120 messages, Limit 50 and Offset 50, recency positions 51 to 100 are taken, which
        // are the 21st to 70th oldest messages. Offset counts after any BeforeDate filter.
        var messages = await query
            .Include(m => m.User)
            .Include(m => m.Attachments) // Загружаем вложения
            .OrderByDescending(m => m.SentAt)
            .Skip(request.Offset)
            .Take(request.Limit)
            .ToListAsync(cancellationToken);

        _logger.LogInformation("✅ Загружено {Count} сообщений из чата {ChatId}", 
            messages.Count, request.ChatId);

        // File ids are collected across the whole page, so all paths come back in one query. A
        // page with no attachments skips that query.
        var attachedIds = MessageAttachmentMapping.CollectFileIds(messages);
        var filePaths = attachedIds.Count == 0
            ? new Dictionary<Guid, string?>()
            : await _context.Files.AsNoTracking()
                .Where(f => attachedIds.Contains(f.Id))
                .ToDictionaryAsync(f => f.Id, f => (string?)f.Path, cancellationToken);

        // The page is flipped back to chronological order before mapping. A missing author reads
        // "Unknown", and null content becomes an empty string.
        return messages
            .OrderBy(m => m.SentAt) // Возвращаем в хронологическом порядке
            .Select(m => new MessageDto
            {
                Id = m.Id,
                ChatId = m.ChatId,
                UserId = m.UserId,
                UserName = m.User?.FullName ?? "Unknown",
                Content = m.Content ?? string.Empty,
                ParentMessageId = m.ParentMessageId,
                SentAt = m.SentAt,
                IsRead = m.IsRead,
                Attachments = MessageAttachmentMapping.ToDtos(m.Attachments, filePaths)
            })
            .ToList();
    }
}
