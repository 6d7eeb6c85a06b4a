/*
 * Rejects a create request whose TaskId is the type's default value, or whose Content is null,
 * empty, whitespace only, longer than 10000 characters (10001 fails), or fails the NoHtmlTags
 * rule.
 */
using BrameLor.Application.Common.Validation;
using FluentValidation;

namespace BrameLor.Application.Comments.Commands.Validators;

/// <summary>
/// Валидатор команды создания комментария
/// </summary>
public class CreateCommentCommandValidator : AbstractValidator<CreateCommentCommand>
{
    public CreateCommentCommandValidator()
    {
        RuleFor(v => v.TaskId)
            .NotEmpty().WithMessage("Идентификатор задачи обязателен.");

        RuleFor(v => v.Content)
            .NotEmpty().WithMessage("Содержимое комментария обязательно.")
            .MaximumLength(10000).WithMessage("Комментарий не может превышать 10000 символов.")
            .NoHtmlTags();
    }
}
