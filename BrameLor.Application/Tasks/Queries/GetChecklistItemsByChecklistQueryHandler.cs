/*
 * Lists a checklist's items in Order sequence, doing the filtering, sorting and projection in a
 * single database query.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Tasks.Queries;

public class GetChecklistItemsByChecklistQueryHandler : IRequestHandler<GetChecklistItemsByChecklistQuery, IReadOnlyCollection<ChecklistItemDto>>
{
    private readonly IApplicationDbContext _context;
    
    public GetChecklistItemsByChecklistQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }
    
    public async Task<IReadOnlyCollection<ChecklistItemDto>> Handle(GetChecklistItemsByChecklistQuery request, CancellationToken cancellationToken)
    {
        // Select reads only the five DTO columns; an unknown checklist id and a checklist with no
        // items both give an empty list, not an exception.
        return await _context.ChecklistItems
            .AsNoTracking()
            .Where(item => item.ChecklistId == request.ChecklistId)
            .OrderBy(item => item.Order)
            .Select(item => new ChecklistItemDto(
                item.Id,
                item.ChecklistId,
                item.Title,
                item.IsCompleted,
                item.Order))
            .ToListAsync(cancellationToken);
    }
}
