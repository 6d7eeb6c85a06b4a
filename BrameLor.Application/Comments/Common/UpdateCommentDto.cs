using System;
using System.ComponentModel.DataAnnotations;

namespace BrameLor.Application.Comments.Common
{
    /// <summary>
    /// DTO для обновления комментария
    /// </summary>
    public class UpdateCommentDto
    {
        /// <summary>
        /// ID комментария
        /// </summary>
        [Required(ErrorMessage = "Идентификатор комментария обязателен")]
        public Guid CommentId { get; set; }

        /// <summary>
        /// Новое содержимое комментария
        /// </summary>
        [Required(ErrorMessage = "Содержимое комментария обязательно")]
        [StringLength(10000, MinimumLength = 1, ErrorMessage = "Комментарий должен содержать от 1 до 10000 символов")]
        public required string Content { get; set; }
    }
}
