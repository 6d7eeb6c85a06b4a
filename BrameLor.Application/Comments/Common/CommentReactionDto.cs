using System;

namespace BrameLor.Application.Comments.Common
{
    /// <summary>
    /// DTO реакции на комментарий
    /// </summary>
    /// <param name="Id">ID реакции</param>
    /// <param name="CommentId">ID комментария</param>
    /// <param name="UserId">ID пользователя</param>
    /// <param name="UserName">Имя пользователя</param>
    /// <param name="ReactionType">Тип реакции</param>
    /// <param name="CreatedAt">Дата создания</param>
    public record CommentReactionDto(
        Guid Id,
        Guid CommentId,
        long UserId,
        string UserName,
        string ReactionType,
        DateTime CreatedAt
    );
}
