using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using BrameLor.Application.VFS.Common;
using BrameLor.Application.VFS.Common.Interfaces;
using BrameLor.Domain.Entities;

using MediatR;

using Microsoft.Extensions.Logging;

namespace BrameLor.Application.VFS.Queries;

/// <summary>
/// Запрос для поиска файла по имени в проекте
/// </summary>
public record GetProjectFileByNameQuery(string FileName, Guid ProjectId, bool HasExtension = true) : IRequest<List<ProjectFileMatchDto>>
{
	/// <summary>
	/// Имя файла для поиска: при HasExtension=true — полное имя (base+ext), при false — только base.
	/// </summary>
	public string FileName { get; init; } = FileName;

	/// <summary>
	/// Project ID
	/// </summary>
	public Guid ProjectId { get; init; } = ProjectId;

	/// <summary>
	/// Если true — FileName содержит расширение.
	/// Если false — FileName без расширения.
	/// </summary>
	public bool HasExtension { get; init; } = HasExtension;
}

/// <summary>
/// Обработчик запроса поиска файла по имени
/// </summary>
public class GetProjectFileByNameQueryHandler : IRequestHandler<GetProjectFileByNameQuery, List<ProjectFileMatchDto>>
{
	private readonly IFileRepository _fileRepository;
	private readonly IFilePermissionService _filePermissionService;
	private readonly IProjectAuthorizationService _projectAuthorizationService;
	private readonly ICurrentUserService _currentUserService;
	private readonly ILogger<GetProjectFileByNameQueryHandler> _logger;

	public GetProjectFileByNameQueryHandler(
		IFileRepository fileRepository,
		IFilePermissionService filePermissionService,
		IProjectAuthorizationService projectAuthorizationService,
		ICurrentUserService currentUserService,
		ILogger<GetProjectFileByNameQueryHandler> logger)
	{
		_fileRepository = fileRepository;
		_filePermissionService = filePermissionService;
		_projectAuthorizationService = projectAuthorizationService;
		_currentUserService = currentUserService;
		_logger = logger;
	}

	public async Task<List<ProjectFileMatchDto>> Handle(GetProjectFileByNameQuery request, CancellationToken cancellationToken)
	{
		// An unauthenticated caller gets an exception. A blank name or no project access both
		// return an empty list, which looks the same as no matches.
		var userId = _currentUserService.UserId ?? throw new UnauthorizedAccessException("User not authorized");

		if (string.IsNullOrWhiteSpace(request.FileName))
		{
			return new List<ProjectFileMatchDto>();
		}

		var hasAccess = await _projectAuthorizationService.HasAccessToProjectAsync(userId, request.ProjectId, cancellationToken);
		if (!hasAccess)
		{
			return new List<ProjectFileMatchDto>();
		}

		var queryName = request.FileName.Trim();
		// The repository search is only a coarse prefilter. For "Plan.v2.dwg" with an extension it
		// searches "Plan.v2". For ".dwg" the base is empty, so the full name is used.
		var prefilter = request.HasExtension ? Path.GetFileNameWithoutExtension(queryName) : queryName;
		if (string.IsNullOrWhiteSpace(prefilter))
		{
			prefilter = queryName;
		}

		_logger.LogDebug("Поиск файла {FileName} в проекте {ProjectId}", queryName, request.ProjectId);

		var allMatches = await _fileRepository.SearchByNameAsync(prefilter, request.ProjectId, cancellationToken);

		var result = new List<ProjectFileMatchDto>();
		foreach (var file in allMatches)
		{
			// The exact name match is decided here, against the trimmed query rather than the
			// prefilter.
			if (!FileNameMatchingHelper.MatchesFileName(file.Name, queryName, request.HasExtension))
			{
				continue;
			}

			// Project access alone is not enough. Each candidate is also checked for read
			// permission, one call per file.
			var permResult = await _filePermissionService.CheckPermissionAsync(userId, file.Id, FilePermissionType.Read, cancellationToken);
			if (!permResult.IsAllowed)
			{
				continue;
			}

			result.Add(new ProjectFileMatchDto
			{
				FileId = file.Id,
				FileName = file.Name,
				VirtualPath = file.Path,
				ProjectId = file.ProjectId ?? request.ProjectId,
				ProjectName = file.Project?.Name
			});
		}

		return result;
	}
}
