/*
 * Loads one project as a ProjectDto for a caller who holds the project-viewing permission on it.
 * The user check and permission check both run before the database read. An unauthenticated or
 * forbidden caller therefore gets an exception even when no project has that id. An allowed caller
 * gets null when the project is missing.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Projects.Common;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Projects.Queries;

public record GetProjectByIdQuery(Guid Id) : IRequest<ProjectDto?>;

public class GetProjectByIdQueryHandler : IRequestHandler<GetProjectByIdQuery, ProjectDto?>
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ICurrentUserService _currentUserService;
    private readonly IProjectAuthorizationService _projectAuthorizationService;

    public GetProjectByIdQueryHandler(
        IApplicationDbContext dbContext,
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService)
    {
        _dbContext = dbContext;
        _currentUserService = currentUserService;
        _projectAuthorizationService = projectAuthorizationService;
    }

    public async Task<ProjectDto?> Handle(GetProjectByIdQuery request, CancellationToken cancellationToken)
    {
        // Проверяем доступ пользователя к проекту
        var currentUserId = _currentUserService.UserId;
        if (!currentUserId.HasValue)
        {
            throw new UnauthorizedAccessException("Пользователь не авторизован");
        }

        var hasAccess = await _projectAuthorizationService.HasPermissionAsync(
            currentUserId.Value,
            request.Id,
            "Просмотр проектов",
            cancellationToken);

        if (!hasAccess)
        {
            throw new ForbiddenAccessException();
        }

        // The entity is read without change tracking because it is only copied into the DTO and
        // never saved.
        var project = await _dbContext.Projects
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == request.Id, cancellationToken);

        if (project == null)
            return null;

        // EndDate is set to null rather than read from the entity; the other fields are copied
        // across one to one.
        return new ProjectDto
        {
            Id = project.Id,
            Name = project.Name,
            Description = project.Description,
            CreatedAt = project.CreatedAt,
            IsArchived = project.IsArchived,
            EndDate = null,
            ManagerId = project.ManagerId
        };
    }
}
