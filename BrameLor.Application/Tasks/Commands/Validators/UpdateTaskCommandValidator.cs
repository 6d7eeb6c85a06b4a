/*
 * Validates a task update using only the command's own fields. The title and description limits
 * match those used when a task is created. Status and priority are only checked to be positive,
 * and neither is looked up in the database.
 */
using FluentValidation;
using BrameLor.Application.Common.Validation;

namespace BrameLor.Application.Tasks.Commands.Validators;

public class UpdateTaskCommandValidator : AbstractValidator<UpdateTaskCommand> {
    public UpdateTaskCommandValidator() {
        RuleFor(v => v.Id)
            .NotEmpty().WithMessage("Идентификатор задачи не может быть пустым.");

        RuleFor(v => v.Title)
            .NotEmpty().WithMessage("Заголовок не может быть пустым.")
            .MaximumLength(500).WithMessage("Заголовок не должен превышать 500 символов.")
            .NoHtmlTags();

        RuleFor(v => v.Description)
            .MaximumLength(4000).WithMessage("Описание не должно превышать 4000 символов.")
            .NoHtmlTags();

        // Zero and negative values fail. A positive Id such as 7 passes even if no status with
        // that Id exists.
        RuleFor(v => v.StatusId)
            .GreaterThan(0).WithMessage("Идентификатор статуса должен быть больше 0.");

        RuleFor(v => v.PriorityId)
            .GreaterThan(0).WithMessage("Идентификатор приоритета должен быть больше 0.");
    }
}
