/*
 * Adds a user to a project and then spreads the change out to chat and notifications. The handler
 * first rejects a caller with no user id, then checks the edit permission and the role assignment
 * rule, then loads the project with its members and confirms the target user exists. A user
 * already in the project ends the call with no write and no notices. Otherwise the member is saved
 * first, and only then do four follow-ups run: joining the project chat, a folder-change notice, a
 * notice to the new member and a chat-based notice, each in its own try/catch so a failure is
 * logged and the rest still run.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Communication.Commands.AddChatMember;
using BrameLor.Application.Communication.Queries.GetChatByEntity;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Domain.Entities;

namespace BrameLor.Application.Projects.Commands;
using BrameLor.Application.Projects.Common;

/// <summary>
/// Role carries a fallback role name, while RoleId selects the role whose stored name is preferred
/// when the member is saved.
/// </summary>
public record AddProjectMemberCommand(Guid ProjectId, long UserId, string Role, int RoleId) : IRequest;

/// <summary>
/// Handles the command with no result value; each rejection surfaces as an exception, while a
/// repeat add returns quietly.
/// </summary>
public class AddProjectMemberCommandHandler : IRequestHandler<AddProjectMemberCommand>
{
    private readonly IApplicationDbContext _context;
    private readonly IMediator _mediator;
    private readonly ILogger<AddProjectMemberCommandHandler> _logger;
    private readonly ICurrentUserService _currentUserService;
    private readonly IProjectAuthorizationService _projectAuthorizationService;
    private readonly IVFSNotificationService _vfsNotificationService;
    private readonly ICommunicationNotificationService _communicationNotificationService;

    /// <summary>
    /// Only stores the injected services; no work happens until Handle is called.
    /// </summary>
    public AddProjectMemberCommandHandler(
        IApplicationDbContext context,
        IMediator mediator,
        ILogger<AddProjectMemberCommandHandler> logger,
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService,
        IVFSNotificationService vfsNotificationService,
        ICommunicationNotificationService communicationNotificationService)
    {
        _context = context;
        _mediator = mediator;
        _logger = logger;
        _currentUserService = currentUserService;
        _projectAuthorizationService = projectAuthorizationService;
        _vfsNotificationService = vfsNotificationService;
        _communicationNotificationService = communicationNotificationService;
    }

    public async Task Handle(AddProjectMemberCommand request, CancellationToken cancellationToken)
    {
        // ✅ Проверка прав: пользователь должен иметь разрешение на редактирование проекта
        var currentUserId = _currentUserService.UserId;
        // A missing user id stops the call before any permission lookup or database read.
        if (currentUserId == null)
        {
            throw new UnauthorizedAccessException("Пользователь не авторизован");
        }

        // ✅ Proper permission check: requires "Редактирование проектов" permission
        var hasPermission = await _projectAuthorizationService.HasPermissionAsync(
            currentUserId.Value,
            request.ProjectId,
            "Редактирование проектов",
            cancellationToken);
        
        if (!hasPermission)
        {
            throw new ForbiddenAccessException();
        }

        // Runs after the edit permission check and before the project is loaded, so if it throws,
        // nothing has been written yet.
        await ProjectMemberRoleAssignment.EnsureCanAssignRoleAsync(
            _context,
            currentUserId.Value,
            request.ProjectId,
            request.Role,
            request.RoleId,
            cancellationToken);

        // Members are loaded with the project so the duplicate check below runs against the
        // in-memory collection without a second query.
        var project = await _context.Projects
            .Include(p => p.Members)
            .FirstOrDefaultAsync(p => p.Id == request.ProjectId, cancellationToken);

        if (project == null)
        {
            throw new NotFoundException(nameof(Project), request.ProjectId);
        }

        // Only existence is checked; the user row itself is not needed.
        var userExists = await _context.Users.AnyAsync(u => u.Id == request.UserId, cancellationToken);
        if (!userExists)
        {
            throw new NotFoundException(nameof(User), request.UserId);
        }

        // A repeat add does nothing: no row, no chat join and no notices, so sending the command
        // twice leaves one membership.
        if (project.Members.Any(m => m.UserId == request.UserId))
        {
            // Участник уже добавлен
            return;
        }

        // Role takes the name stored for RoleId and falls back to the request's Role text only
        // when no role row matches; for example, RoleId 7 with no matching row keeps Role as sent.
        var member = new ProjectMember
        {
            ProjectId = request.ProjectId,
            UserId = request.UserId,
            Role = await _context.Roles.Where(r => r.Id == request.RoleId).Select(r => r.Name).FirstOrDefaultAsync(cancellationToken) ?? request.Role,
            RoleId = request.RoleId
        };

        _context.ProjectMembers.Add(member);
        // Saved before any follow-up, so a later failure in chat or notifications leaves the
        // membership in place.
        await _context.SaveChangesAsync(cancellationToken);
        
        _logger.LogInformation(
            "✅ Участник {UserId} добавлен в проект {ProjectId} с ролью {Role}",
            request.UserId, request.ProjectId, request.Role);
        
        // Добавляем пользователя в чат проекта
        try
        {
            _logger.LogInformation("💬 Поиск чата для проекта {ProjectId}", request.ProjectId);
            
            // The chat is keyed by the literal entity type "Project" plus the project id.
            var chatQuery = new GetChatByEntityQuery
            {
                EntityType = "Project",
                EntityId = request.ProjectId
            };
            
            var chat = await _mediator.Send(chatQuery, cancellationToken);
            
            // A project without a chat is not an error; it only logs a warning, and the member is
            // left out of any chat.
            if (chat != null)
            {
                _logger.LogInformation("💬 Добавление участника {UserId} в чат {ChatId} проекта {ProjectId}",
                    request.UserId, chat.Id, request.ProjectId);
                
                var addToChatCommand = new AddChatMemberCommand
                {
                    ChatId = chat.Id,
                    UserId = request.UserId
                };
                
                await _mediator.Send(addToChatCommand, cancellationToken);
                
                _logger.LogInformation(
                    "✅ Участник {UserId} добавлен в чат {ChatId} проекта {ProjectId}",
                    request.UserId, chat.Id, request.ProjectId);
            }
            else
            {
                _logger.LogWarning(
                    "⚠️ Чат для проекта {ProjectId} не найден",
                    request.ProjectId);
            }
        }
        catch (Exception ex)
        {
            // Because this catch takes any exception, a cancellation raised while joining the chat
            // is logged here rather than ending the call.
            _logger.LogError(
                ex,
                "❌ Ошибка при добавлении участника {UserId} в чат проекта {ProjectId}",
                request.UserId, request.ProjectId);
        }
        
        // ✅ Уведомление о VFS-папке проекта для нового участника
        try
        {
            // The path is the project name under the root, so "Alpha" gives "/Alpha", and a null
            // name gives just "/".
            var projectPath = "/" + project.Name;
            // The notice goes to everyone, not only the new member.
            await _vfsNotificationService.NotifyVFSChangedAsync(
                path: projectPath,
                changeType: "Created",
                isDirectory: true,
                cancellationToken: cancellationToken);

            _logger.LogInformation(
                "📂 VFS-уведомление отправлено: папка проекта {ProjectPath} доступна участнику {UserId}",
                projectPath, request.UserId);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "❌ Ошибка при отправке VFS-уведомления для проекта {ProjectId}",
                request.ProjectId);
        }
        
        // ✅ Уведомление пользователя о добавлении в проект
        try
        {
            // Sent to the added user with the project's name and description, whether or not the
            // folder notice above succeeded.
            await _vfsNotificationService.NotifyProjectMemberAddedAsync(
                userId: request.UserId,
                projectId: request.ProjectId,
                projectName: project.Name,
                projectDescription: project.Description,
                cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "❌ Ошибка при отправке уведомления о добавлении в проект {ProjectId} пользователю {UserId}",
                request.ProjectId, request.UserId);
        }

        // ✅ Chat-based communication уведомление о добавлении в проект
        try
        {
            // The acting user's full name is read without tracking, and a missing row or null name
            // falls back to the literal "Система".
            var currentUser = await _context.Users
                .AsNoTracking()
                .Where(u => u.Id == currentUserId)
                .Select(u => u.FullName)
                .FirstOrDefaultAsync(cancellationToken) ?? "Система";

            await _communicationNotificationService.SendProjectMemberAddedNotificationAsync(
                projectId: request.ProjectId,
                userId: request.UserId,
                projectName: project.Name,
                addedByUserName: currentUser,
                cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "❌ Ошибка communication-уведомления о добавлении в проект {ProjectId} пользователю {UserId}",
                request.ProjectId,
                request.UserId);
        }
    }
}
