/*
 * Validates a command that creates a task. It checks text lengths and NoHtmlTags on Title and
 * Description. It also checks that ProjectId, StatusId and PriorityId are non-empty and that each
 * refers to a stored row. Each reference is looked up with its own AnyAsync query, so one
 * validation can make up to three database queries.
 */
using Microsoft.EntityFrameworkCore;
using FluentValidation;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Validation;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Tasks.Commands.Validators;

public class CreateTaskCommandValidator : AbstractValidator<CreateTaskCommand> {
    private readonly IApplicationDbContext _context;

    public CreateTaskCommandValidator(IApplicationDbContext context) {
        _context = context;
        RuleFor(v => v.ProjectId)
            .NotEmpty().WithMessage("Идентификатор проекта не может быть пустым.")
            .MustAsync(ProjectExists).WithMessage("Указанный проект не существует.");

        RuleFor(v => v.Title)
            .NotEmpty().WithMessage("Заголовок не может быть пустым.")
            .MaximumLength(500).WithMessage("Заголовок не должен превышать 500 символов.")
            .NoHtmlTags();

        // Description has no NotEmpty rule, so a null or empty description is accepted;
        // MaximumLength does not fail on null.
        RuleFor(v => v.Description)
            .MaximumLength(4000).WithMessage("Описание не должно превышать 4000 символов.")
            .NoHtmlTags();

        // StatusId is a long here, so NotEmpty rejects 0, and StatusExists then checks that any
        // other value is an existing status Id.
        RuleFor(v => v.StatusId)
            .NotEmpty()
            .MustAsync(StatusExists).WithMessage("Указанный статус не существует.");

        RuleFor(v => v.PriorityId)
            .NotEmpty()
            .MustAsync(PriorityExists).WithMessage("Указанный приоритет не существует.");
    }

    private async Task<bool> ProjectExists(Guid projectId, CancellationToken cancellationToken) {
        return await _context.Projects.AnyAsync(p => p.Id == projectId, cancellationToken);
    }

    /// <summary>
    /// Status and priority Ids are long keys, unlike the Guid keys of projects, so these lookups
    /// take long parameters.
    /// </summary>
    private async Task<bool> StatusExists(long statusId, CancellationToken cancellationToken) {
        return await _context.TaskStatuses.AnyAsync(s => s.Id == statusId, cancellationToken);
    }

    private async Task<bool> PriorityExists(long priorityId, CancellationToken cancellationToken) {
        return await _context.Priorities.AnyAsync(p => p.Id == priorityId, cancellationToken);
    }
}
