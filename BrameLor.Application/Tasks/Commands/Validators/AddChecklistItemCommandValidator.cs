/*
 * Validates a command that adds an item to a checklist. The checklist Guid must be non-empty and
 * must match a stored checklist. The text must be non-empty, at most 500 characters long, and pass
 * NoHtmlTags.
 */
using Microsoft.EntityFrameworkCore;
using FluentValidation;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Common.Validation;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Tasks.Commands.Validators;

public class AddChecklistItemCommandValidator : AbstractValidator<AddChecklistItemCommand> {
    private readonly IApplicationDbContext _context;

    public AddChecklistItemCommandValidator(IApplicationDbContext context) {
        _context = context;
        RuleFor(v => v.ChecklistId)
            .NotEmpty().WithMessage("Идентификатор чек-листа не может быть пустым.")
            .MustAsync(ChecklistExists).WithMessage("Указанный чек-лист не существует.");

        RuleFor(v => v.Text)
            .NotEmpty().WithMessage("Текст элемента не может быть пустым.")
            .MaximumLength(500).WithMessage("Текст элемента не может превышать 500 символов.")
            .NoHtmlTags();
    }

    /// <summary>
    /// AnyAsync asks only whether a matching row exists and does not load the checklist. Because
    /// this check runs through MustAsync, the validator must be run with ValidateAsync.
    /// </summary>
    private async Task<bool> ChecklistExists(Guid checklistId, CancellationToken cancellationToken) {
        return await _context.Checklists.AnyAsync(c => c.Id == checklistId, cancellationToken);
    }
}
