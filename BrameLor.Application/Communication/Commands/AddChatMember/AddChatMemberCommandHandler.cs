/*
 * Adds a user to an existing chat on behalf of the signed-in user, running a fixed order of checks
 * against the shared database context. The caller must be authenticated and already a member of
 * the chat, and the target user must exist. Failures surface as UnauthorizedAccessException,
 * NotFoundException or ForbiddenAccessException, each logged first except the unauthorised case. A
 * repeat request for someone who is already a member ends quietly with no write.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Communication.Commands.AddChatMember;

/// <summary>
/// Обработчик команды добавления участника в чат.
/// </summary>
public class AddChatMemberCommandHandler : IRequestHandler<AddChatMemberCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<AddChatMemberCommandHandler> _logger;

    public AddChatMemberCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<AddChatMemberCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Unit> Handle(AddChatMemberCommand request, CancellationToken cancellationToken)
    {
        // ID текущего пользователя (добавляющего)
        if (!_currentUserService.UserId.HasValue)
        {
            // Rejected before any query, so an anonymous call never touches the database.
            throw new UnauthorizedAccessException("User not authorized");
        }

        var currentUserId = _currentUserService.UserId.Value;

        _logger.LogInformation(
            "💬 Пользователь {CurrentUserId} добавляет пользователя {UserId} в чат {ChatId}",
            currentUserId, request.UserId, request.ChatId);

        // 1. Проверяем существование чата
        var chat = await _context.Chats
            .FirstOrDefaultAsync(c => c.Id == request.ChatId, cancellationToken);

        // The chat is looked up before membership, so a missing chat reports NotFound rather than
        // Forbidden.
        if (chat == null)
        {
            _logger.LogWarning("⚠️ Чат {ChatId} не найден", request.ChatId);
            throw new NotFoundException("Chat", request.ChatId);
        }

        // 2. Проверяем, что текущий пользователь является участником чата
        var isCurrentUserMember = await _context.ChatMembers
            .AnyAsync(cm => cm.ChatId == request.ChatId && cm.UserId == currentUserId, cancellationToken);

        // Any current member may add others; no role or ownership is checked beyond membership.
        if (!isCurrentUserMember)
        {
            _logger.LogWarning(
                "⚠️ Пользователь {UserId} не является участником чата {ChatId}",
                currentUserId, request.ChatId);
            throw new ForbiddenAccessException();
        }

        // 3. Проверяем существование добавляемого пользователя
        var userToAdd = await _context.Users
            .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken);

        // The target user is loaded, not just tested for existence, because its FullName is logged
        // after saving.
        if (userToAdd == null)
        {
            _logger.LogWarning("⚠️ Пользователь {UserId} не найден", request.UserId);
            throw new NotFoundException("User", request.UserId);
        }

        // 4. Проверяем, не является ли пользователь уже участником
        var alreadyMember = await _context.ChatMembers
            .AnyAsync(cm => cm.ChatId == request.ChatId && cm.UserId == request.UserId, cancellationToken);

        // Adding an existing member is idempotent: the handler returns success without inserting a
        // duplicate row.
        if (alreadyMember)
        {
            _logger.LogInformation(
                "ℹ️ Пользователь {UserId} уже является участником чата {ChatId}",
                request.UserId, request.ChatId);
            return Unit.Value;
        }

        // 5. Добавляем участника
        var member = new ChatMember
        {
            ChatId = request.ChatId,
            UserId = request.UserId,
            JoinedAt = DateTime.UtcNow
        };

        // A single SaveChangesAsync commits the new membership, whose JoinedAt was taken in UTC.
        _context.ChatMembers.Add(member);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "✅ Пользователь {UserId} ({UserName}) добавлен в чат {ChatId}",
            request.UserId, userToAdd.FullName, request.ChatId);

        return Unit.Value;
    }
}
