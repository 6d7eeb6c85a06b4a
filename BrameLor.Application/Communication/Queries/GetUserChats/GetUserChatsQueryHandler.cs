/*
 * Builds the chat list for the current user as ChatDto objects. Handle finds the chats the user
 * belongs to, applies the optional type and related-entity filters, and loads those chats with
 * their members, newest first. It then batch-loads task and project details to name unnamed chats.
 * Next, for each chat it loads the three newest messages and the file paths of their attachments.
 * MessageAttachmentMapping collects file ids from those messages and turns attachments into DTOs
 * using the path dictionary built here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Communication.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Communication.Queries.GetUserChats;

/// <summary>
/// Stateless apart from its injected services, so each request does all of its own database reads.
/// </summary>
public class GetUserChatsQueryHandler : IRequestHandler<GetUserChatsQuery, List<ChatDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<GetUserChatsQueryHandler> _logger;

    public GetUserChatsQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<GetUserChatsQueryHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<List<ChatDto>> Handle(GetUserChatsQuery request, CancellationToken cancellationToken)
    {
        // Without a user id no query runs and the caller gets UnauthorizedAccessException instead
        // of an empty list.
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("User not authorized");

        _logger.LogInformation("💬 Получение списка чатов для пользователя {UserId}", currentUserId);

        // Получаем ID чатов, где пользователь участник
        var chatIds = await _context.ChatMembers
            .Where(cm => cm.UserId == currentUserId)
            .Select(cm => cm.ChatId)
            .ToListAsync(cancellationToken);

        // Получаем чаты
        var query = _context.Chats
            .Where(c => chatIds.Contains(c.Id));

        // A null or empty ChatType leaves every membership chat in the result; otherwise the
        // filter compares types inside the database query.
        if (!string.IsNullOrEmpty(request.ChatType))
        {
            query = query.Where(c => c.Type == request.ChatType);
        }

        // Combined with the type filter, both conditions must hold, e.g. Type "Task" plus one task
        // id narrows to that task's chats.
        if (request.RelatedEntityId.HasValue)
        {
            query = query.Where(c => c.RelatedEntityId == request.RelatedEntityId.Value);
        }

        // Members and their users are included here so member names map without further queries;
        // the CreatedAt order is kept in the result because the loop appends in this order.
        var chats = await query
            .Include(c => c.ChatMembers)
                .ThenInclude(cm => cm.User)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(cancellationToken);

        _logger.LogInformation("✅ Найдено {Count} чатов для пользователя {UserId}", chats.Count, currentUserId);

        // Подгружаем read-only контексты связанных объектов пакетно:
        // заголовок чата имеет смысл показывать для task/project-чатов.
        var taskRelatedIds = chats
            .Where(c => string.Equals(c.Type, "Task", StringComparison.OrdinalIgnoreCase) && c.RelatedEntityId.HasValue)
            .Select(c => c.RelatedEntityId!.Value)
            .Distinct()
            .ToList();

        var projectRelatedIds = chats
            .Where(c => string.Equals(c.Type, "Project", StringComparison.OrdinalIgnoreCase) && c.RelatedEntityId.HasValue)
            .Select(c => c.RelatedEntityId!.Value)
            .Distinct()
            .ToList();

        // Starting with an empty dictionary skips the query when no task chats exist; later
        // lookups then simply miss.
        var taskMetaById = new Dictionary<Guid, (string ReadableId, string Title)>();
        if (taskRelatedIds.Count > 0)
        {
            taskMetaById = await _context.Tasks
                .AsNoTracking()
                .Where(t => taskRelatedIds.Contains(t.Id))
                .Select(t => new { t.Id, t.ReadableId, t.Title })
                .ToDictionaryAsync(x => x.Id, x => (x.ReadableId, x.Title), cancellationToken);
        }

        // Same pattern as the task lookup, keyed by project id and holding only the name.
        var projectNameById = new Dictionary<Guid, string>();
        if (projectRelatedIds.Count > 0)
        {
            projectNameById = await _context.Projects
                .AsNoTracking()
                .Where(p => projectRelatedIds.Contains(p.Id))
                .Select(p => new { p.Id, p.Name })
                .ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken);
        }

        var result = new List<ChatDto>();
        // Each chat costs one message query plus, only when its messages reference files, one file
        // query, so ten chats with attachments mean twenty round trips.
        foreach (var chat in chats)
        {
            // Получаем последние сообщения для чата
            var latestMessages = await _context.ChatMessages
                .Where(m => m.ChatId == chat.Id)
                .Include(m => m.User)
                .Include(m => m.Attachments)
                .OrderByDescending(m => m.SentAt)
                .Take(3)
                .ToListAsync(cancellationToken);

            // Пути файлов для превью вложений
            var previewFileIds = MessageAttachmentMapping.CollectFileIds(latestMessages);
            // With no referenced files the database is not queried and attachments are mapped
            // against an empty path map.
            var previewPaths = previewFileIds.Count == 0
                ? new Dictionary<Guid, string>()
                : await _context.Files
                    .AsNoTracking()
                    .Where(f => previewFileIds.Contains(f.Id))
                    .ToDictionaryAsync(f => f.Id, f => f.Path, cancellationToken);

            // Сборка имени чата при отсутствии заполненного Name
            var computedName = chat.Name;
            // A whitespace-only name counts as missing; if the related task or project was not
            // found, the stored name is kept as is.
            if (string.IsNullOrWhiteSpace(computedName))
            {
                if (string.Equals(chat.Type, "Task", StringComparison.OrdinalIgnoreCase) &&
                    chat.RelatedEntityId.HasValue &&
                    taskMetaById.TryGetValue(chat.RelatedEntityId.Value, out var meta))
                {
                    // For example, ReadableId "ABC-7" and Title "Login page" give the name "ABC-7:
                    // Login page".
                    computedName = $"{meta.ReadableId}: {meta.Title}";
                }
                else if (string.Equals(chat.Type, "Project", StringComparison.OrdinalIgnoreCase) &&
                         chat.RelatedEntityId.HasValue &&
                         projectNameById.TryGetValue(chat.RelatedEntityId.Value, out var projectName))
                {
                    computedName = projectName;
                }
            }

            // Missing users become "Unknown" and a null message content becomes an empty string;
            // LatestMessages holds at most three entries, newest first.
            var chatDto = new ChatDto
            {
                Id = chat.Id,
                Name = computedName,
                Type = chat.Type,
                RelatedEntityId = chat.RelatedEntityId,
                CreatedAt = chat.CreatedAt,
                Members = chat.ChatMembers.Select(cm => new ChatMemberDto
                {
                    UserId = cm.UserId,
                    UserName = cm.User?.FullName ?? "Unknown",
                    JoinedAt = cm.JoinedAt
                }).ToList(),
                LatestMessages = latestMessages.Select(m => new MessageDto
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
                }).ToList()
            };

            result.Add(chatDto);
        }

        // A user with no memberships gets an empty list, since the chat filter then matches
        // nothing.
        return result;
    }
}
