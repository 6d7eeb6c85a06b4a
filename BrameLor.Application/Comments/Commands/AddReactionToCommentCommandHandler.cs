/*
 * Handles a request to add a reaction of a given type to a comment for the current user. Handle
 * first resolves the user, then confirms the comment exists. It then looks for an identical
 * reaction by the same user and adds and saves a new one only if none is found. A repeat of the
 * same request finds the earlier row and returns without adding anything. The database context,
 * current user service and logger come in through the constructor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameLor.Application.Comments.Commands
{
    /// <summary>
    /// Обработчик команды добавления реакции на комментарий
    /// </summary>
    public class AddReactionToCommentCommandHandler : IRequestHandler<AddReactionToCommentCommand, Unit>
    {
        private readonly IApplicationDbContext _context;
        private readonly ICurrentUserService _currentUserService;
        private readonly ILogger<AddReactionToCommentCommandHandler> _logger;

        public AddReactionToCommentCommandHandler(
            IApplicationDbContext context,
            ICurrentUserService currentUserService,
            ILogger<AddReactionToCommentCommandHandler> logger)
        {
            _context = context;
            _currentUserService = currentUserService;
            _logger = logger;
        }

        public async Task<Unit> Handle(AddReactionToCommentCommand request, CancellationToken cancellationToken)
        {
            // A missing user id stops the request before any database query, raising
            // UnauthorizedAccessException.
            var currentUserId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("User not authorized");

            _logger.LogInformation("👍 Пользователь {UserId} добавляет реакцию {ReactionType} к комментарию {CommentId}",
                currentUserId, request.ReactionType, request.CommentId);

            // Проверяем существование комментария
            var commentExists = await _context.Comments
                .AnyAsync(c => c.Id == request.CommentId, cancellationToken);

            if (!commentExists)
            {
                _logger.LogWarning("⚠️ Комментарий {CommentId} не найден", request.CommentId);
                // NotFoundException carries the entity name and the requested id; nothing is
                // written when the comment is absent.
                throw new NotFoundException(nameof(Comment), request.CommentId);
            }

            // Проверяем, нет ли уже такой реакции от этого пользователя
            var existingReaction = await _context.CommentReactions
                .FirstOrDefaultAsync(r => 
                    r.CommentId == request.CommentId && 
                    r.UserId == currentUserId && 
                    r.ReactionType == request.ReactionType, 
                    cancellationToken);

            // The match uses comment, user and reaction type together, so one user may hold
            // several reactions of different types on a comment: "like" then "heart" adds two
            // rows, while "like" twice adds one.
            if (existingReaction != null)
            {
                _logger.LogInformation("ℹ️ Реакция уже существует, пропускаем добавление");
                return Unit.Value;
            }

            // Создаем новую реакцию
            var reaction = new CommentReaction
            {
                Id = Guid.NewGuid(),
                CommentId = request.CommentId,
                UserId = currentUserId,
                ReactionType = request.ReactionType,
                CreatedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc)
            };

            _context.CommentReactions.Add(reaction);
            // The tracked Add is only persisted here, with the caller's cancellation token passed
            // through.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("✅ Реакция {ReactionType} добавлена к комментарию {CommentId}", 
                request.ReactionType, request.CommentId);

            return Unit.Value;
        }
    }
}
