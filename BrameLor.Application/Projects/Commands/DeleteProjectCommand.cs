/*
 * Archives a project instead of deleting its row. The handler requires a signed-in user who holds
 * the "Удаление проектов" permission on that project, then sets IsArchived and saves. The
 * permission check runs before the lookup, so an unknown id ends without error only after that
 * check has passed.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Projects.Commands;

public record DeleteProjectCommand(Guid Id) : IRequest;

public class DeleteProjectCommandHandler : IRequestHandler<DeleteProjectCommand>
{
    private IApplicationDbContext _context;
    private ICurrentUserService _currentUserService;
    private IProjectAuthorizationService _projectAuthorizationService;

    public DeleteProjectCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _projectAuthorizationService = projectAuthorizationService;
    }

    public async Task Handle(DeleteProjectCommand request, CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId;
        if (userId == null)
        {
            throw new UnauthorizedAccessException("Пользователь не авторизован");
        }

        bool hasAccess = await _projectAuthorizationService.HasPermissionAsync(
            userId.Value, request.Id, "Удаление проектов", cancellationToken);
        
        if (!hasAccess)
        {
            throw new ForbiddenAccessException();
        }

        var entity = await _context.Projects
            .FirstOrDefaultAsync(p => p.Id == request.Id, cancellationToken);

        if (entity == null)
        {
            // A missing project is not treated as an error: the command returns without saving
            // anything.
            return;
        }

        // This is a soft delete: the row and everything that points at it stay in the database.
        entity.IsArchived = true;

        await _context.SaveChangesAsync(cancellationToken);
    }
}
