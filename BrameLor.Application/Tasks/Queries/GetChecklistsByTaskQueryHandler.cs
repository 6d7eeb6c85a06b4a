using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Queries;

/// <summary>
/// Lists the checklists of a task, and each one carries its items sorted by Order.
/// </summary>
public class GetChecklistsByTaskQueryHandler : IRequestHandler<GetChecklistsByTaskQuery, IEnumerable<ChecklistDto>>
{
    private readonly IApplicationDbContext _context;
    
    public GetChecklistsByTaskQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }
    
    public async Task<IEnumerable<ChecklistDto>> Handle(GetChecklistsByTaskQuery request, CancellationToken cancellationToken)
    {
        // The whole shape, nested item lists included, is projected in a single query and turned
        // into a List before it is returned.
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
