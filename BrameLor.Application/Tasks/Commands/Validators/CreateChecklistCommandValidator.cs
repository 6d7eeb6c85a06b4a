/*
 * Validates a command that creates a checklist. The title must be non-empty, at most 200
 * characters long, and pass NoHtmlTags. The TaskId must be a non-empty Guid that refers to a
 * stored task.
 */
using Microsoft.EntityFrameworkCore;
using FluentValidation;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Validation;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Tasks.Commands.Validators;

public class CreateChecklistCommandValidator : AbstractValidator<CreateChecklistCommand> {
    private readonly IApplicationDbContext _context;

    public CreateChecklistCommandValidator(IApplicationDbContext context) {
        _context = context;
        RuleFor(v => v.Title)
            .NotEmpty().WithMessage("Заголовок не может быть пустым.")
            .MaximumLength(200).WithMessage("Заголовок не может превышать 200 символов.")
            .NoHtmlTags();

        // NotEmpty rejects Guid.Empty. A well-formed Guid that is not in the database passes this
        // step and is caught only by the TaskExists lookup.
        RuleFor(v => v.TaskId)
            .NotEmpty().WithMessage("TaskId должно быть заполнено.")
            .MustAsync(TaskExists).WithMessage("Указанная задача не существует.");
    }

    /// <summary>
    /// Uses the injected context, so every validation of this command costs one existence query
    /// against Tasks.
    /// </summary>
    private async Task<bool> TaskExists(Guid taskId, CancellationToken cancellationToken) {
        return await _context.Tasks.AnyAsync(t => t.Id == taskId, cancellationToken);
    }
}
