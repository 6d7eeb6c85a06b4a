using System;
using System.ComponentModel.DataAnnotations;

namespace BrameLor.Application.Comments.Common
{
    /// <summary>
    /// DTO для создания комментария
    /// </summary>
    public class CreateCommentDto
    {
        /// <summary>
        /// ID задачи
        /// </summary>
        [Required(ErrorMessage = "Идентификатор задачи обязателен")]
        public Guid TaskId { get; set; }

        /// <summary>
        /// Содержимое комментария
        /// </summary>
        [Required(ErrorMessage = "Содержимое комментария обязательно")]
        [StringLength(10000, MinimumLength = 1, ErrorMessage = "Комментарий должен содержать от 1 до 10000 символов")]
        public required string Content { get; set; }

        /// <summary>
        /// ID родительского комментария (для ответов)
        /// </summary>
        public Guid? ParentCommentId { get; set; }
    }
}
