/*
 * Marks a project as archived by setting IsArchived on a tracked entity and saving. A missing
 * project throws NotFoundException, and an already archived one throws InvalidOperationException,
 * so archiving twice is an error rather than a no-op.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;

namespace BrameLor.Application.Admin.Commands;

public record ArchiveProjectCommand : IRequest
{
    public Guid ProjectId { get; init; }
}

public class ArchiveProjectCommandHandler : IRequestHandler<ArchiveProjectCommand>
{
    private readonly IApplicationDbContext _context;

    public ArchiveProjectCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task Handle(ArchiveProjectCommand request, CancellationToken cancellationToken)
    {
        // Tracked query with no AsNoTracking, so the IsArchived change below is detected and
        // written by SaveChangesAsync.
        var project = await _context.Projects
            .FirstOrDefaultAsync(p => p.Id == request.ProjectId, cancellationToken);

        if (project is null)
        {
            throw new NotFoundException(nameof(Domain.Entities.Project), request.ProjectId);
        }

        if (project.IsArchived)
        {
            throw new InvalidOperationException("Проект уже архивирован.");
        }

        project.IsArchived = true;
        await _context.SaveChangesAsync(cancellationToken);
    }
}
