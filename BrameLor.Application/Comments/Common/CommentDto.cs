using System;
using System.Collections.Generic;

namespace BrameLor.Application.Comments.Common
{
    /// <summary>
    /// DTO комментария
    /// </summary>
    /// <param name="Id">ID комментария</param>
    /// <param name="TaskId">ID задачи</param>
    /// <param name="AuthorId">ID автора (UserId)</param>
    /// <param name="AuthorName">Имя автора</param>
    /// <param name="Content">Содержимое комментария</param>
    /// <param name="ParentCommentId">ID родительского комментария (для ответов)</param>
    /// <param name="CreatedAt">Дата создания</param>
    /// <param name="UpdatedAt">Дата обновления</param>
    /// <param name="IsEdited">Был ли комментарий отредактирован</param>
    /// <param name="Reactions">Список реакций на комментарий</param>
    /// <param name="Replies">Список ответов на комментарий</param>
    public record CommentDto(
        Guid Id,
        Guid TaskId,
        long AuthorId,
        string AuthorName,
        string Content,
        Guid? ParentCommentId,
        DateTime CreatedAt,
        DateTime? UpdatedAt,
        bool IsEdited,
        List<CommentReactionDto> Reactions,
        List<CommentDto> Replies
    );
}
