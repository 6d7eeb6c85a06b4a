/*
 * Rejects an update whose CommentId is Guid.Empty, or whose new Content is null, empty, whitespace
 * only, longer than 10000 characters, or fails the NoHtmlTags rule, matching the create rules.
 */
using BrameLor.Application.Common.Validation;
using FluentValidation;

namespace BrameLor.Application.Comments.Commands.Validators;

/// <summary>
/// Валидатор команды обновления комментария
/// </summary>
public class UpdateCommentCommandValidator : AbstractValidator<UpdateCommentCommand>
{
    public UpdateCommentCommandValidator()
    {
        RuleFor(v => v.CommentId)
            .NotEmpty().WithMessage("Идентификатор комментария обязателен.");

        RuleFor(v => v.Content)
            .NotEmpty().WithMessage("Содержимое комментария обязательно.")
            .MaximumLength(10000).WithMessage("Комментарий не может превышать 10000 символов.")
            .NoHtmlTags();
    }
}
