/*
 * Creates a group chat for the signed-in user, enrols the creator plus the requested members, and
 * returns the chat as a DTO. The chat and all membership rows are only tracked in the context
 * until one SaveChangesAsync call, so they are written together. Requested IDs that match no user
 * are logged and skipped rather than failing the request. After saving, the members are read back
 * with their users so the DTO can carry names.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Communication.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Communication.Commands.CreateGroupChat;

/// <summary>
/// Обработчик команды создания группового чата.
/// </summary>
public class CreateGroupChatCommandHandler : IRequestHandler<CreateGroupChatCommand, ChatDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CreateGroupChatCommandHandler> _logger;

    public CreateGroupChatCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<CreateGroupChatCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<ChatDto> Handle(CreateGroupChatCommand request, CancellationToken cancellationToken)
    {
        if (!_currentUserService.UserId.HasValue)
        {
            throw new UnauthorizedAccessException("Пользователь не авторизован");
        }

        var currentUserId = _currentUserService.UserId.Value;

        _logger.LogInformation(
            "💬 Пользователь {UserId} создает групповой чат '{ChatName}'",
            currentUserId, request.Name);

        // 1. Создаем групповой чат
        var chat = new Chat
        {
            Name = request.Name,
            Type = request.RelatedEntityId.HasValue ? request.RelatedEntityType ?? "Group" : "Group",
            RelatedEntityId = request.RelatedEntityId,
            CreatedAt = DateTime.UtcNow
        };

        // Type becomes RelatedEntityType only when RelatedEntityId is set and the type is
        // non-null; an ID with a null type gives "Group", and a type without an ID also gives
        // "Group".
        _context.Chats.Add(chat);

        // 2. Добавляем создателя как участника
        var creatorMember = new ChatMember
        {
            ChatId = chat.Id,
            UserId = currentUserId,
            JoinedAt = DateTime.UtcNow
        };

        // The creator is added unconditionally, whether or not their own ID appears in
        // MemberUserIds.
        _context.ChatMembers.Add(creatorMember);

        // 3. Добавляем остальных участников (без дубликатов и без создателя)
        var uniqueMemberIds = request.MemberUserIds
            .Where(id => id != currentUserId)
            .Distinct()
            .ToList();

        // The creator is filtered out and duplicates are removed first; e.g. MemberUserIds [5, 7,
        // 5, 3] with current user 3 yields [5, 7].
        foreach (var memberId in uniqueMemberIds)
        {
            // Проверяем существование пользователя
            var memberExists = await _context.Users
                .AnyAsync(u => u.Id == memberId, cancellationToken);

            // Each candidate costs one existence query; an unknown ID only produces a warning and
            // is left out.
            if (!memberExists)
            {
                _logger.LogWarning("⚠️ Пользователь {UserId} не найден, пропускаем", memberId);
                continue;
            }

            var member = new ChatMember
            {
                ChatId = chat.Id,
                UserId = memberId,
                JoinedAt = DateTime.UtcNow
            };

            _context.ChatMembers.Add(member);
        }

        // Nothing is written before this point, so an exception earlier in the method stores
        // nothing.
        await _context.SaveChangesAsync(cancellationToken);

        // The count is taken from uniqueMemberIds plus one for the creator, e.g. [5, 7] logs 3.
        _logger.LogInformation(
            "✅ Групповой чат '{ChatName}' создан с ID: {ChatId}, участников: {MemberCount}",
            chat.Name, chat.Id, uniqueMemberIds.Count + 1);

        // Формируем DTO
        var chatDto = new ChatDto
        {
            Id = chat.Id,
            Name = chat.Name,
            Type = chat.Type,
            RelatedEntityId = chat.RelatedEntityId,
            CreatedAt = chat.CreatedAt,
            Members = new List<ChatMemberDto>(),
            LatestMessages = new List<MessageDto>()
        };

        // Загружаем участников для DTO
        var members = await _context.ChatMembers
            .Where(cm => cm.ChatId == chat.Id)
            .Include(cm => cm.User)
            .ToListAsync(cancellationToken);

        // Names come from the included User; a member whose User is not loaded shows as "Unknown".
        chatDto.Members = members.Select(m => new ChatMemberDto
        {
            UserId = m.UserId,
            UserName = m.User?.FullName ?? "Unknown",
            JoinedAt = m.JoinedAt
        }).ToList();

        // LatestMessages stays empty because the chat was only just created.
        return chatDto;
    }
}
