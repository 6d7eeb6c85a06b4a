/*
 * Checks a create-project command: the name must be present, at most 200 characters long and free
 * of HTML tags, and the manager id must be positive.
 */
using BrameLor.Application.Common.Validation;
using FluentValidation;

namespace BrameLor.Application.Projects.Commands.Validators;

public class CreateProjectCommandValidator : AbstractValidator<CreateProjectCommand>
{
    public CreateProjectCommandValidator()
    {
        RuleFor(v => v.Name)
            .NotEmpty().WithMessage("Название проекта не может быть пустым.")
            .MaximumLength(200).WithMessage("Название проекта не может превышать 200 символов.")
            .NoHtmlTags();

        // GreaterThan(0) is strict, so zero is rejected as well as negatives.
        RuleFor(v => v.ManagerId)
            .GreaterThan(0)
            .WithMessage("Идентификатор руководителя проекта должен быть положительным числом.");
    }
}
