/*
 * Rejects an add-member command whose project id is empty, whose user or role id is zero or
 * negative, or whose role text is empty or over 50 characters.
 */
using FluentValidation;

namespace BrameLor.Application.Projects.Commands.Validators;

public class AddProjectMemberCommandValidator : AbstractValidator<AddProjectMemberCommand>
{
    public AddProjectMemberCommandValidator()
    {
        RuleFor(v => v.ProjectId)
            .NotEmpty().WithMessage("Идентификатор проекта не может быть пустым.");

        RuleFor(v => v.UserId)
            .GreaterThan(0).WithMessage("Идентификатор пользователя должен быть больше 0.");

        RuleFor(v => v.Role)
            .NotEmpty().WithMessage("Роль не может быть пустой.")
            .MaximumLength(50).WithMessage("Роль не может превышать 50 символов.");

        // Only the sign of the id is checked; nothing here ties RoleId to the Role text.
        RuleFor(v => v.RoleId)
            .GreaterThan(0).WithMessage("Идентификатор роли должен быть больше 0.");
    }
}
