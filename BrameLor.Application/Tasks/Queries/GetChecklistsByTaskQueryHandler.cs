/*
 * Returns the checklists of one task as DTOs, each with its items sorted by their Order value.
 * Before any checklist is read, the current user must be known and hold the given permission on
 * that task; otherwise a ForbiddenAccessException is thrown.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Queries;

public class GetChecklistsByTaskQueryHandler : IRequestHandler<GetChecklistsByTaskQuery, IEnumerable<ChecklistDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;
    
    public GetChecklistsByTaskQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
    }
    
    public async Task<IEnumerable<ChecklistDto>> Handle(GetChecklistsByTaskQuery request, CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId;
        // A missing user id short-circuits before the permission service is called, so anonymous
        // and denied requests get the same exception.
        if (!userId.HasValue || !await _taskAuthorizationService.HasPermissionForTaskAsync(userId.Value, request.TaskId, "Просмотр задач", cancellationToken))
            throw new ForbiddenAccessException();

        // Items are ordered inside the projection, so each DTO's item list follows Order; a task
        // with no checklists yields an empty list rather than an error.
        return await _context.Checklists
            .Where(c => c.TaskId == request.TaskId)
            .Include(c => c.Items)
            .Select(c => new ChecklistDto(
                c.Id,
            c.TaskId,
                c.Title,
                c.Items.OrderBy(i => i.Order).Select(i => new ChecklistItemDto(
                    i.Id,
                    i.ChecklistId,
                    i.Title,
                    i.IsCompleted,
                    i.Order)).ToList()))
            .ToListAsync(cancellationToken);
    }
}
