/*
 * Lets a chat member leave a chat through MediatR. The handler checks that a user is signed in,
 * that the chat exists and that the named user is a member, and only then that the named user is
 * the caller. If all checks pass, the membership row is removed and saved. Removing any other
 * member is refused with ForbiddenAccessException.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Communication.Commands.RemoveChatMember;

public class RemoveChatMemberCommandHandler : IRequestHandler<RemoveChatMemberCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<RemoveChatMemberCommandHandler> _logger;

    public RemoveChatMemberCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<RemoveChatMemberCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Returns no value; success is signalled only by returning without an exception.
    /// </summary>
    public async Task Handle(RemoveChatMemberCommand request, CancellationToken cancellationToken)
    {
        // ? ЗАЩИТА: Проверяем авторизацию
        if (!_currentUserService.UserId.HasValue)
        {
            throw new UnauthorizedAccessException("Пользователь не авторизован");
        }

        var currentUserId = _currentUserService.UserId.Value;

        _logger.LogInformation(
            "💬 Пользователь {CurrentUserId} удаляет участника {UserId} из чата {ChatId}",
            currentUserId, request.UserId, request.ChatId);

        // Проверяем существование чата
        var chat = await _context.Chats
            .FirstOrDefaultAsync(c => c.Id == request.ChatId, cancellationToken);

        if (chat == null)
        {
            _logger.LogWarning("⚠️ Чат {ChatId} не найден", request.ChatId);
            throw new NotFoundException(nameof(Chat), request.ChatId);
        }

        // Проверяем, что участник существует
        var member = await _context.ChatMembers
            .FirstOrDefaultAsync(cm => cm.ChatId == request.ChatId && cm.UserId == request.UserId, cancellationToken);

        if (member == null)
        {
            _logger.LogWarning("⚠️ Пользователь {UserId} не является участником чата {ChatId}",
                request.UserId, request.ChatId);
            throw new NotFoundException("Участник чата не найден");
        }

        // ? ЗАЩИТА: Можно удалить только себя
        if (currentUserId != request.UserId)
        {
            _logger.LogWarning(
                "⚠️ Пользователь {CurrentUserId} пытается удалить другого участника {UserId} без прав",
                currentUserId, request.UserId);

            throw new ForbiddenAccessException("Вы можете удалить только себя из чата");
        }

        // The row is tracked from the query above, so Remove marks it deleted and SaveChangesAsync
        // issues the delete. The Chat itself is left untouched.
        _context.ChatMembers.Remove(member);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("✅ Участник {UserId} удален из чата {ChatId}", request.UserId, request.ChatId);
    }
}
