/*
 * Renames and re-describes a project for a signed-in user who holds the project-editing
 * permission. If the project has a root virtual folder whose path differs from the new name, the
 * handler first makes sure no other folder holds the target path. It then sends a MoveFileCommand
 * through the mediator to move that root, and only afterwards writes and saves the name and
 * description. A missing project ends the call quietly, with nothing changed.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Commands.MoveFile;
using BrameLor.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BrameLor.Application.Projects.Commands;

// Обновление проекта
public class UpdateProjectCommandHandler : IRequestHandler<UpdateProjectCommand>
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ICurrentUserService _currentUserService;
    private readonly IProjectAuthorizationService _projectAuthorizationService;
    private readonly IMediator _mediator;

    public UpdateProjectCommandHandler(
        IApplicationDbContext dbContext,
        ICurrentUserService currentUserService,
        IProjectAuthorizationService projectAuthorizationService,
        IMediator mediator)
    {
        _dbContext = dbContext;
        _currentUserService = currentUserService;
        _projectAuthorizationService = projectAuthorizationService;
        _mediator = mediator;
    }

    public async Task Handle(UpdateProjectCommand request, CancellationToken cancellationToken)
    {
        var currentUserId = _currentUserService.UserId;

        if (currentUserId == null)
        {
            throw new UnauthorizedAccessException("Пользователь не авторизован");
        }

        var hasPermission = await _projectAuthorizationService.HasPermissionAsync(
            currentUserId.Value,
            request.Id,
            "Редактирование проектов",
            cancellationToken);

        if (!hasPermission)
        {
            throw new ForbiddenAccessException();
        }

        var project = await _dbContext.Projects
            .FindAsync(new object[] { request.Id }, cancellationToken);

        // An unknown project id returns without error and without saving, so callers cannot tell
        // this from a success.
        if (project == null)
        {
            return;
        }

        // A folder of this project with no parent is taken as its root; if none is found, the VFS
        // step is skipped and only the project row changes.
        var rootFolder = await _dbContext.VirtualFolders
            .FirstOrDefaultAsync(
                f => f.ProjectId == request.Id && f.ParentFolderId == null,
                cancellationToken);

        var newRootVirtualPath = NormalizeProjectRootVirtualPath(request.Name);

        if (rootFolder != null)
        {
            var oldRootVirtualPath = NormalizeVirtualPath(rootFolder.Path);

            // The compare ignores case, so renaming "Alpha" to "alpha" moves nothing while the
            // stored name still changes.
            if (!string.Equals(oldRootVirtualPath, newRootVirtualPath, StringComparison.OrdinalIgnoreCase))
            {
                // Any other folder already at the new path stops the rename with ConflictException
                // before anything is moved or saved.
                var conflicting = await _dbContext.VirtualFolders.AnyAsync(
                    f => f.Path == newRootVirtualPath && f.Id != rootFolder.Id,
                    cancellationToken);

                if (conflicting)
                {
                    throw new ConflictException(
                        $"Корневой путь VFS «{newRootVirtualPath}» уже занят другой папкой. Задайте другое имя проекта.");
                }

                // Переименование проекта = перемещение корневой папки проекта в VFS.
                await _mediator.Send(new MoveFileCommand
                {
                    SourcePath = oldRootVirtualPath,
                    DestinationPath = newRootVirtualPath,
                    MoveReason = "Переименование проекта: синхронизация корня VFS с новым именем",
                    ReplaceExisting = false,
                    ForceMove = false
                }, cancellationToken);
            }
        }

        // Set only after the move has returned, so a move that throws stops the handler before the
        // new name is saved.
        project.Name = request.Name;
        project.Description = request.Description;

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Trace for " \Alpha ": it trims to "\Alpha", becomes "/Alpha", loses its leading slash to
    /// "Alpha" and returns "/Alpha"; a name of only spaces or slashes gives "/".
    /// </summary>
    private static string NormalizeProjectRootVirtualPath(string projectName)
    {
        var safe = projectName.Trim().Replace('\\', '/').TrimStart('/');

        return string.IsNullOrEmpty(safe) ? "/" : "/" + safe;
    }

    /// <summary>
    /// Нормализация виртуального пути.
    /// </summary>
    /// <param name="path">Путь.</param>
    /// <returns>Путь, начинающийся с '/'.</returns>
    private static string NormalizeVirtualPath(string path)
    {
        // "docs\x" gives "/docs/x"; a path already starting with '/' is returned unchanged, so
        // "//a" stays "//a".
        var normalized = path.Trim().Replace('\\', '/');

        return normalized.StartsWith('/') ? normalized : "/" + normalized.TrimStart('/');
    }
}
