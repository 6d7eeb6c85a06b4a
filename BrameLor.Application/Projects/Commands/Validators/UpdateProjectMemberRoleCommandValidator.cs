/*
 * Rejects a role-change command with an empty project id, a user id or role id below 1, or a role
 * name that is empty or longer than 50 characters.
 */
using FluentValidation;

namespace BrameLor.Application.Projects.Commands.Validators;

// Валидатор для команды обновления роли участника проекта
public class UpdateProjectMemberRoleCommandValidator : AbstractValidator<UpdateProjectMemberRoleCommand>
{
    public UpdateProjectMemberRoleCommandValidator()
    {
        RuleFor(v => v.ProjectId)
            .NotEmpty().WithMessage("Идентификатор проекта не может быть пустым.");

        RuleFor(v => v.UserId)
            .GreaterThan(0).WithMessage("Идентификатор пользователя должен быть больше 0.");

        RuleFor(v => v.NewRole)
            .NotEmpty().WithMessage("Новая роль не может быть пустой.")
            .MaximumLength(50).WithMessage("Роль не может превышать 50 символов.");

        // A positive id may still match no role; the handler then stores the NewRole text as the
        // role name.
        RuleFor(v => v.RoleId)
            .GreaterThan(0).WithMessage("Идентификатор роли должен быть больше 0.");
    }
}
