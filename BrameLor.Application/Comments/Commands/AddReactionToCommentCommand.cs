using System;
using MediatR;

namespace BrameLor.Application.Comments.Commands
{
    /// <summary>
    /// Команда для добавления реакции на комментарий
    /// </summary>
    public class AddReactionToCommentCommand : IRequest<Unit>
    {
        /// <summary>
        /// ID комментария
        /// </summary>
        public required Guid CommentId { get; init; }

        /// <summary>
        /// Тип реакции
        /// </summary>
        public required string ReactionType { get; init; }
    }
}
