/*
 * Carries the reaction type a client submits, which data-annotation validation requires and caps
 * at 50 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace BrameLor.Application.Comments.Common;

public class AddReactionDto
{
    [Required(ErrorMessage = "Тип реакции обязателен")]
    [StringLength(50, ErrorMessage = "Тип реакции не может быть длиннее 50 символов")]
    public required string ReactionType { get; set; }
}
