/*
 * Removes the current user's reaction of a given type from a comment. The lookup must match the
 * comment id, the current user id and the exact ReactionType string together, so a user can only
 * remove their own reaction. No task permission check or comment existence check is made.
 */
using MediatR;
using BrameLor.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Comments.Commands;

/// <summary>
/// Команда для удаления реакции с комментария
/// </summary>
public class RemoveReactionFromCommentCommand : IRequest<Unit>
{
    /// <summary>
    /// Идентификатор комментария
    /// </summary>
    public required Guid CommentId { get; init; }

    /// <summary>
    /// Тип реакции
    /// </summary>
    public required string ReactionType { get; init; }
}

/// <summary>
/// Обработчик команды удаления реакции с комментария
/// </summary>
public class RemoveReactionFromCommentCommandHandler : IRequestHandler<RemoveReactionFromCommentCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<RemoveReactionFromCommentCommandHandler> _logger;

    public RemoveReactionFromCommentCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<RemoveReactionFromCommentCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Unit> Handle(RemoveReactionFromCommentCommand request, CancellationToken cancellationToken)
    {
        // Without a user id, the reaction query never runs.
        var currentUserId = _currentUserService.UserId
            ?? throw new UnauthorizedAccessException("User not authorized");

        _logger.LogInformation(
            "🗑️ Пользователь {UserId} удаляет реакцию {ReactionType} с комментария {CommentId}",
            currentUserId, request.ReactionType, request.CommentId);

        var reaction = await _context.CommentReactions
            .FirstOrDefaultAsync(r => r.CommentId == request.CommentId
                                   && r.UserId == currentUserId
                                   && r.ReactionType == request.ReactionType, cancellationToken);

        // A missing reaction is not an error: the request returns Unit as if something had been
        // removed, so a repeated request also succeeds, without a write.
        if (reaction == null)
        {
            _logger.LogInformation("ℹ️ Реакция не найдена, пропускаем удаление");
            return Unit.Value;
        }

        // At most one matching row is removed per request, the one FirstOrDefaultAsync picked.
        _context.CommentReactions.Remove(reaction);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "✅ Реакция {ReactionType} удалена с комментария {CommentId}",
            request.ReactionType, request.CommentId);

        return Unit.Value;
    }
}
