/*
 * Marks chosen messages of one chat as read for the signed-in user through MediatR. The handler
 * first checks that a user is signed in, then that the chat exists, then that the user is a
 * member. It then loads only the listed messages that belong to that chat and are still unread,
 * sets their IsRead flag and saves once. Listed IDs that are missing, already read or from another
 * chat are skipped without error.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Communication.Commands.MarkMessagesAsRead;

public record MarkMessagesAsReadCommand : IRequest<Unit>
{
    public required Guid ChatId { get; init; }
    /// <summary>
    /// IDs are matched in the database with Contains, so a duplicate ID still yields one row, and
    /// an empty list leads to the early return below.
    /// </summary>
    public required List<Guid> MessageIds { get; init; }
}

public class MarkMessagesAsReadCommandHandler : IRequestHandler<MarkMessagesAsReadCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<MarkMessagesAsReadCommandHandler> _logger;

    public MarkMessagesAsReadCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<MarkMessagesAsReadCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Unit> Handle(MarkMessagesAsReadCommand request, CancellationToken cancellationToken)
    {
        // ? ЗАЩИТА: Проверяем авторизацию
        if (!_currentUserService.UserId.HasValue)
        {
            throw new UnauthorizedAccessException("User not authorized");
        }

        var currentUserId = _currentUserService.UserId.Value;

        _logger.LogInformation(
            "💬 Пользователь {UserId} отмечает {Count} сообщений как прочитанные в чате {ChatId}",
            currentUserId, request.MessageIds.Count, request.ChatId);

        // Проверяем существование чата
        var chatExists = await _context.Chats.AnyAsync(c => c.Id == request.ChatId, cancellationToken);
        // Checked before membership so that a missing chat reports NotFoundException rather than
        // falling through to ForbiddenAccessException.
        if (!chatExists)
        {
            _logger.LogWarning("⚠️ Чат {ChatId} не найден", request.ChatId);
            throw new NotFoundException(nameof(Chat), request.ChatId);
        }

        // ? ЗАЩИТА: Проверяем, что пользователь является участником чата
        var isMember = await _context.ChatMembers
            .AnyAsync(cm => cm.ChatId == request.ChatId && cm.UserId == currentUserId, cancellationToken);

        if (!isMember)
        {
            _logger.LogWarning(
                "⚠️ Пользователь {UserId} не является участником чата {ChatId}",
                currentUserId, request.ChatId);
            throw new ForbiddenAccessException();
        }

        // Example: for IDs [A, B, C], where A is unread in this chat, B is already read and C
        // belongs to another chat, only A is loaded, so one message is updated and the log reports
        // 1.
        var messages = await _context.ChatMessages
            .Where(m => request.MessageIds.Contains(m.Id) &&
                       m.ChatId == request.ChatId &&
                       !m.IsRead)
            .ToListAsync(cancellationToken);

        // Nothing to change, so SaveChangesAsync is skipped entirely.
        if (!messages.Any())
        {
            _logger.LogInformation("ℹ️ Все указанные сообщения уже прочитаны или не найдены");
            return Unit.Value;
        }

        foreach (var message in messages)
        {
            message.IsRead = true;
        }

        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("✅ Отмечено как прочитанные: {Count} сообщений в чате {ChatId}", messages.Count, request.ChatId);
        return Unit.Value;
    }
}
