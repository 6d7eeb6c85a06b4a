/*
 * Records, for the current user, when they last viewed a task's comments or its files. A request
 * with no user or a nonexistent task returns without writing anything. The handler keeps one
 * TaskViewState per task and user, creating it on the first view. It sets only the timestamp of
 * the requested section before saving.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Commands;

/// <summary>
/// Отметить раздел задачи как просмотренный (комментарии или файлы) для текущего пользователя.
/// </summary>
public sealed record MarkTaskSectionViewedCommand(Guid TaskId, TaskViewedSection Section) : IRequest;

public sealed class MarkTaskSectionViewedCommandHandler : IRequestHandler<MarkTaskSectionViewedCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public MarkTaskSectionViewedCommandHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task Handle(MarkTaskSectionViewedCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId;
        if (userId == null)
            return;

        // Проверяем, что задача существует (только TaskId, без загрузки Project)
        var taskExists = await _context.Tasks.AnyAsync(t => t.Id == request.TaskId, cancellationToken);
        if (!taskExists)
            return;

        // DateTime.UtcNow already has Kind Utc, so no SpecifyKind call is needed here.
        var nowUtc = DateTime.UtcNow;
        var state = await _context.TaskViewStates
            .FirstOrDefaultAsync(s => s.TaskId == request.TaskId && s.UserId == userId.Value, cancellationToken);

        // On a first view the row is created; the timestamp of the section not being viewed stays
        // at its default.
        if (state == null)
        {
            state = new TaskViewState
            {
                TaskId = request.TaskId,
                UserId = userId.Value
            };
            _context.TaskViewStates.Add(state);
        }

        // A Section value other than Comments or Files changes no timestamp, but a newly created
        // row is still saved.
        switch (request.Section)
        {
            case TaskViewedSection.Comments:
                state.LastSeenCommentsAt = nowUtc;
                break;
            case TaskViewedSection.Files:
                state.LastSeenFilesAt = nowUtc;
                break;
        }

        await _context.SaveChangesAsync(cancellationToken);
    }
}
