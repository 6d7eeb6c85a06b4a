/*
 * Loads one task with its auditors, assignees and creator, checks that the current user holds the
 * named view permission on it, then hands it to TaskDtoMapper to build the final DTO.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using OurTask = BrameLor.Domain.Entities.Task;

namespace BrameLor.Application.Tasks.Queries;

public class GetTaskByIdQueryHandler : IRequestHandler<GetTaskByIdQuery, Common.TaskDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;

    public GetTaskByIdQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
    }

    public async Task<Common.TaskDto> Handle(GetTaskByIdQuery request, CancellationToken cancellationToken)
    {
        var task = await _context.Tasks
            .AsNoTracking()
            .Include(t => t.Auditors)
            .Include(t => t.Assignees)
            .Include(t => t.CreatedBy)
            .FirstOrDefaultAsync(t => t.Id == request.Id, cancellationToken);
        
        // Existence is checked first, so an unknown id yields NotFoundException before any user or
        // permission check runs.
        if (task == null)
            throw new NotFoundException("Task", request.Id);

        var currentUserId = _currentUserService.UserId;
        // An anonymous caller is rejected with ForbiddenAccessException because the permission
        // check needs a concrete user id.
        if (!currentUserId.HasValue)
            throw new ForbiddenAccessException();

        var hasPermission = await _taskAuthorizationService.HasPermissionForTaskAsync(currentUserId.Value, task.Id,  "Просмотр задач",cancellationToken);
        if (!hasPermission)
            throw new ForbiddenAccessException();
        
        // The mapper receives the loaded task along with the context, the nullable user id and the
        // authorization service; the Include calls above supply the navigation data on the task it
        // is given.
        return await Common.TaskDtoMapper.MapAsync(_context, task, currentUserId, cancellationToken, _taskAuthorizationService);
    }
}
