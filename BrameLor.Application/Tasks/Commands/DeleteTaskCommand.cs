/*
 * Defines the command that carries a task id, and its handler, which deletes that task. The task
 * is loaded together with its project so that the project name can go into a JSON activity record.
 * An unknown id raises NotFoundException, and a user without the task-deletion permission gets
 * ForbiddenAccessException. The activity record is added to the context before the task is
 * removed, and both changes are committed by one SaveChangesAsync.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using DomainTask = BrameLor.Domain.Entities.Task;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Tasks.Commands;

public sealed record DeleteTaskCommand(Guid Id) : IRequest<Unit>;

public class DeleteTaskCommandHandler : IRequestHandler<DeleteTaskCommand, Unit>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    
    public DeleteTaskCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
    }
    
    public async Task<Unit> Handle(DeleteTaskCommand request, CancellationToken cancellationToken)
    {
        // Project is included only so that its name can be written into the activity description
        // below.
        var entity = await _context.Tasks
            .Include(t => t.Project) // Include Project to get its name
            .FirstOrDefaultAsync(t => t.Id == request.Id, cancellationToken);
        if (entity == null)
        {
            throw new NotFoundException("Task", request.Id);
        }

        // Проверка прав: требуется право на удаление задач
        var userId = _currentUserService.UserId;
        // Without a user id the permission check is skipped and the task is still deleted, but no
        // activity is recorded.
        if (userId != null)
        {
            var hasPermission = await _taskAuthorizationService.HasPermissionForTaskAsync(
                userId.Value,
                entity.Id,
                "Удаление задач",
                cancellationToken);

            if (!hasPermission)
            {
                throw new ForbiddenAccessException();
            }
        }

        // Записываем активность о удалении задачи (до удаления, чтобы данные задачи были доступны).
        userId = _currentUserService.UserId;
        if (userId.HasValue)
        {
            // For a task in no project the JSON carries projectName as null, for example
            // {"action":"task_deleted","taskTitle":"Draft","projectName":null,"taskId":"…"}.
            var changeDescription = System.Text.Json.JsonSerializer.Serialize(new { action = "task_deleted", taskTitle = entity.Title, projectName = entity.Project?.Name, taskId = entity.Id });
            // The activity is built while the entity is still loaded, so its title and project
            // name are still available to it.
            var activity = new TaskActivity
            {
                Id = Guid.NewGuid(),
                TaskId = entity.Id,
                UserId = userId.Value,
                ActionType = "Удаление",
                ChangeDescription = changeDescription,
                CreatedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc)
            };
            _context.TaskActivities.Add(activity);
        }

        _context.Tasks.Remove(entity);
        // A single SaveChangesAsync commits the activity insert and the task removal together.
        await _context.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
