/*
 * Validates a checklist update using only the command's own fields, with no database lookups. The
 * Id must be non-empty, and the Title follows the same 200-character and NoHtmlTags rules used
 * when a checklist is created.
 */
using FluentValidation;
using BrameLor.Application.Common.Validation;

namespace BrameLor.Application.Tasks.Commands.Validators;

public class UpdateChecklistCommandValidator : AbstractValidator<UpdateChecklistCommand> {
    public UpdateChecklistCommandValidator() {
        RuleFor(v => v.Id)
            .NotEmpty().WithMessage("Id должно быть заполнено.");

        RuleFor(v => v.Title)
            .NotEmpty().WithMessage("Заголовок не может быть пустым.")
            .MaximumLength(200).WithMessage("Заголовок не может превышать 200 символов.")
            .NoHtmlTags();
    }
}
