/*
 * Checks an update-project command with the same name rules as creation, plus an id that must not
 * be empty.
 */
using BrameLor.Application.Common.Validation;
using FluentValidation;

namespace BrameLor.Application.Projects.Commands.Validators;

public class UpdateProjectCommandValidator : AbstractValidator<UpdateProjectCommand>
{
    public UpdateProjectCommandValidator()
    {
        RuleFor(v => v.Id)
            .NotEmpty().WithMessage("Идентификатор проекта не может быть пустым.");

        // The update handler also builds the VFS root path from this name, so these rules bound
        // that path as well.
        RuleFor(v => v.Name)
            .NotEmpty().WithMessage("Название проекта не может быть пустым.")
            .MaximumLength(200).WithMessage("Название проекта не может превышать 200 символов.")
            .NoHtmlTags();
    }
}
