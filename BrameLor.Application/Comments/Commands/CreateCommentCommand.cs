using System;
using BrameLor.Application.Comments.Common;
using MediatR;

namespace BrameLor.Application.Comments.Commands
{
    /// <summary>
    /// Команда для создания комментария
    /// </summary>
    public class CreateCommentCommand : IRequest<CommentDto>
    {
        /// <summary>
        /// ID задачи
        /// </summary>
        public required Guid TaskId { get; init; }

        /// <summary>
        /// Содержимое комментария
        /// </summary>
        public required string Content { get; init; }

        /// <summary>
        /// ID родительского комментария (для ответов)
        /// </summary>
        public Guid? ParentCommentId { get; init; }
    }
}
