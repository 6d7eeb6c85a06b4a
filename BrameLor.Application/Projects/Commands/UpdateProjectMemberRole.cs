/*
 * Defines the command that changes a project member's role, and the handler that applies it. The
 * handler requires a signed-in user with the project-editing permission and loads the member
 * together with its ProjectRole. It passes the member to
 * ProjectMemberRoleAssignment.EnsureCanModifyMemberRoleAsync, and only after that check returns
 * are Role and RoleId set and saved together.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Projects.Common;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Projects.Commands;

// Команда на обновление роли участника проекта
public record UpdateProjectMemberRoleCommand(
    Guid ProjectId,
    long UserId,
    string NewRole,
    int RoleId
) : IRequest;

// Хендлер для обновления роли участника проекта
public class UpdateProjectMemberRoleCommandHandler : IRequestHandler<UpdateProjectMemberRoleCommand>
{
    private IApplicationDbContext _context;
    private ICurrentUserService _currentUserService;
    private IProjectAuthorizationService _projectAuthorizationService;

    public UpdateProjectMemberRoleCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _projectAuthorizationService = projectAuthorizationService;
    }

    public async Task Handle(UpdateProjectMemberRoleCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId;
        if (currentUserId == null)
        {
            throw new UnauthorizedAccessException("Пользователь не авторизован");
        }

        var hasPermission = await _projectAuthorizationService.HasPermissionAsync(
            currentUserId.Value,
            request.ProjectId,
            "Редактирование проектов",
            cancellationToken);

        if (!hasPermission)
        {
            throw new ForbiddenAccessException();
        }

        // The member is matched on project id and user id together, and its ProjectRole is loaded
        // with it before it goes to the assignment check.
        var member = await _context.ProjectMembers
            .Include(m => m.ProjectRole)
            .FirstOrDefaultAsync(
                m => m.ProjectId == request.ProjectId && m.UserId == request.UserId,
                cancellationToken);

        // A user who is not a member of this project gives NotFoundException, unlike the project
        // update handler, which returns quietly for a missing project.
        if (member == null)
        {
            throw new NotFoundException(nameof(ProjectMember), $"ProjectId: {request.ProjectId}, UserId: {request.UserId}");
        }

        // Runs before any field changes: if it throws, the member stays as loaded and nothing is
        // saved.
        await ProjectMemberRoleAssignment.EnsureCanModifyMemberRoleAsync(
            _context,
            currentUserId.Value,
            request.ProjectId,
            member,
            request.NewRole,
            request.RoleId,
            cancellationToken);

        // RoleId is taken from the request; Role is the name of that role, as
        // EnsureCanModifyMemberRoleAsync checked it, and the request's text only for an unknown id.
        member.Role = await _context.Roles.Where(r => r.Id == request.RoleId).Select(r => r.Name).FirstOrDefaultAsync(cancellationToken) ?? request.NewRole;
        member.RoleId = request.RoleId;

        // One save writes Role and RoleId together.
        await _context.SaveChangesAsync(cancellationToken);
    }
}
