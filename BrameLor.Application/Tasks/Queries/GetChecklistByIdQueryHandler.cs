/*
 * Fetches one checklist and its items for read-only display and turns it into a ChecklistDto; an
 * unknown id raises NotFoundException instead of returning null.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Queries;

public class GetChecklistByIdQueryHandler : IRequestHandler<GetChecklistByIdQuery, ChecklistDto>
{
    private readonly IApplicationDbContext _context;
    
    public GetChecklistByIdQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }
    
    public async Task<ChecklistDto> Handle(GetChecklistByIdQuery request, CancellationToken cancellationToken)
    {
        // Items must be included because the mapping below reads checklist.Items; no tracking is
        // needed since nothing is saved.
        var checklist = await _context.Checklists
            .AsNoTracking()
            .Include(c => c.Items)
            .FirstOrDefaultAsync(c => c.Id == request.Id, cancellationToken);
        
        if (checklist == null)
            throw new NotFoundException(nameof(Checklist), request.Id);
        
        return new ChecklistDto(
            checklist.Id,
            checklist.TaskId,
            checklist.Title,
            checklist.Items.OrderBy(i => i.Order).Select(i => new ChecklistItemDto(
                i.Id,
                i.ChecklistId,
                i.Title,
                i.IsCompleted,
                i.Order)).ToList());
    }
}
