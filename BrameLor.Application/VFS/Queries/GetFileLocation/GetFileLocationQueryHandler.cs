/*
 * Looks up a file by id and, if the current user may read it, returns its id, project id, path and
 * name.
 */
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;
using File = BrameLor.Domain.Entities.File;
using MediatR;

namespace BrameLor.Application.VFS.Queries.GetFileLocation;

public class GetFileLocationQueryHandler : IRequestHandler<GetFileLocationQuery, FileLocationDto>
{
    private readonly IFileRepository _fileRepository;
    private readonly IFilePermissionService _permissionService;
    private readonly ICurrentUserService _currentUser;

    public GetFileLocationQueryHandler(
        IFileRepository fileRepository,
        IFilePermissionService permissionService,
        ICurrentUserService currentUser)
    {
        _fileRepository = fileRepository;
        _permissionService = permissionService;
        _currentUser = currentUser;
    }

    public async Task<FileLocationDto> Handle(GetFileLocationQuery request, CancellationToken cancellationToken)
    {
        // The file is loaded before the user is checked, so an unauthenticated call for an unknown
        // id gets NotFoundException rather than ForbiddenAccessException.
        var file = await _fileRepository.GetByIdAsync(request.FileId, cancellationToken)
            ?? throw new NotFoundException(nameof(File), request.FileId);

        // Both a missing user and a denied read raise ForbiddenAccessException here, unlike the
        // delta and link handlers, which throw UnauthorizedAccessException.
        var userId = _currentUser.UserId
            ?? throw new ForbiddenAccessException("Пользователь не аутентифицирован");

        var access = await _permissionService.CheckPermissionAsync(userId, file.Id, FilePermissionType.Read, cancellationToken);
        if (!access.IsAllowed)
            throw new ForbiddenAccessException("Нет доступа к файлу");

        // ProjectId is passed through as is and may be null.
        return new FileLocationDto(file.Id, file.ProjectId, file.Path, file.Name);
    }
}
