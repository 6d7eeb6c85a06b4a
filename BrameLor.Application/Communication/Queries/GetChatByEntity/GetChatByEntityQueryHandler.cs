/*
 * Looks up the chat tied to a given entity type and id, checks that the current user may see it,
 * and maps it to a ChatDto with its members and up to three of its newest messages. Control runs
 * from the caller's identity, to the chat lookup, to an access decision, then to two more reads:
 * one for the preview messages and one for the file paths their attachments need. A missing chat
 * and a refused user both give null, so a caller cannot tell them apart from the result alone.
 * Only a missing user id throws.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Domain.Entities;
using BrameLor.Application.Communication.Common;

namespace BrameLor.Application.Communication.Queries.GetChatByEntity;

/// <summary>
/// Обработчик запроса чата по типу и ID сущности
/// </summary>
public class GetChatByEntityQueryHandler : IRequestHandler<GetChatByEntityQuery, ChatDto?>
{
    /// <summary>
    /// Collaborators are set once in the constructor and never reassigned, so the handler keeps no
    /// state between calls.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IProjectAuthorizationService _projectAuthorizationService;
    private readonly ILogger<GetChatByEntityQueryHandler> _logger;

    public GetChatByEntityQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService,
        ILogger<GetChatByEntityQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _projectAuthorizationService = projectAuthorizationService;
        _logger = logger;
    }

    public async Task<ChatDto?> Handle(GetChatByEntityQuery request, CancellationToken cancellationToken)
    {
        // The user id is resolved before any query, so an anonymous request throws
        // UnauthorizedAccessException instead of getting the null that other failures return.
        var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("User not authorized");

        _logger.LogInformation("💬 Поиск чата для сущности {EntityType}:{EntityId}", 
            request.EntityType, request.EntityId);

        // Ищем чат по типу и RelatedEntityId
        var chat = await _context.Chats
            .Where(c => c.Type == request.EntityType && c.RelatedEntityId == request.EntityId)
            .Include(c => c.ChatMembers)
            .ThenInclude(cm => cm.User)
            .FirstOrDefaultAsync(cancellationToken);

        // The query loaded ChatMembers with their users because both the membership check and the
        // Members list below read them. If several chats match the type and id pair,
        // FirstOrDefault takes one of them.
        if (chat == null)
        {
            _logger.LogInformation("ℹ️ Чат для {EntityType}:{EntityId} не найден", 
                request.EntityType, request.EntityId);
            return null;
        }

        // Access starts out false, and exactly one of two rules sets it. Project chats use project
        // permissions, and all other chats require membership. An EntityType of "Project" with an
        // empty Guid falls to the membership branch.
        var hasAccess = false;
        if (request.EntityType == "Project" && request.EntityId != Guid.Empty)
        {
            // The request's EntityId is used as the project id. So a project chat is visible to
            // anyone holding the «Просмотр проектов» permission in that project, even if that user
            // is not in ChatMembers.
            hasAccess = await _projectAuthorizationService.HasPermissionAsync(
                currentUserId,
                request.EntityId,
                "Просмотр проектов",
                cancellationToken);
            if (!hasAccess)
            {
                _logger.LogWarning(
                    "⚠️ Пользователь {UserId} не имеет разрешения «Просмотр проектов» в проекте {ProjectId}",
                    currentUserId,
                    request.EntityId);
            }
        }
        else
        {
            // This reads the ChatMembers already loaded by the Include, so no extra database round
            // trip is made.
            hasAccess = chat.ChatMembers.Any(cm => cm.UserId == currentUserId);
            if (!hasAccess)
            {
                _logger.LogWarning(
                    "⚠️ Пользователь {UserId} не является участником чата {ChatId}",
                    currentUserId,
                    chat.Id);
            }
        }

        // Refusal returns null, the same as a chat that was not found. Only the warning logged
        // above tells the two cases apart.
        if (!hasAccess)
        {
            return null;
        }

        _logger.LogInformation("✅ Найден чат {ChatId} для {EntityType}:{EntityId}", 
            chat.Id, request.EntityType, request.EntityId);

        // Загружаем последние 3 сообщения
        var latestMessages = await _context.ChatMessages
            .Where(m => m.ChatId == chat.Id)
            .OrderByDescending(m => m.SentAt)
            .Take(3)
            .Include(m => m.User)
            .Include(m => m.Attachments)
            .ToListAsync(cancellationToken);

        // The three newest messages were read in descending SentAt order. This gathers the file
        // ids their attachments reference, and an empty set skips the Files query so the mapper
        // gets an empty dictionary.
        var previewFileIds = MessageAttachmentMapping.CollectFileIds(latestMessages);
        var previewPaths = previewFileIds.Count == 0
            ? new Dictionary<Guid, string?>()
            : await _context.Files.AsNoTracking()
                .Where(f => previewFileIds.Contains(f.Id))
                .ToDictionaryAsync(f => f.Id, f => (string?)f.Path, cancellationToken);

        // Members keep the order of the loaded collection, and a missing User shows as "Unknown".
        // The preview is flipped to oldest first: for messages sent at 10:00, 10:05, 10:07 and
        // 10:09, it holds 10:05, 10:07 and 10:09 in that order. Null content becomes an empty
        // string.
        return new ChatDto
        {
            Id = chat.Id,
            Name = chat.Name,
            Type = chat.Type,
            RelatedEntityId = chat.RelatedEntityId,
            CreatedAt = chat.CreatedAt,
            Members = chat.ChatMembers.Select(cm => new ChatMemberDto
            {
                UserId = cm.UserId,
                UserName = cm.User?.FullName ?? "Unknown",
                JoinedAt = cm.JoinedAt
            }).ToList(),
            LatestMessages = latestMessages
                .OrderBy(m => m.SentAt)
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
                    Attachments = MessageAttachmentMapping.ToDtos(m.Attachments, previewPaths)
                })
                .ToList()
        };
    }
}
