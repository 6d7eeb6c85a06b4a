/*
 * Returns the files attached to one task, newest attachment first, as a MediatR query. It first
 * checks that the current user holds the view permission for that task. It then loads the
 * attachment rows with their file, the file's versions and the attaching user in one read-only
 * query. Each row is mapped in memory to a TaskFileDto, taking size and modified date from the
 * file's current version and the MIME type from the file name's extension.
 */
using System;
using System.Collections.Generic;

namespace BrameLor.Application.Tasks.Queries;

using MediatR;
using BrameLor.Application.Common.Exceptions;
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Tasks.Common;
using Microsoft.EntityFrameworkCore;

public class GetTaskFilesQuery : IRequest<List<TaskFileDto>>
{
    public Guid TaskId { get; set; }
}

public class GetTaskFilesQueryHandler : IRequestHandler<GetTaskFilesQuery, List<TaskFileDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITaskAuthorizationService _taskAuthorizationService;

    public GetTaskFilesQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITaskAuthorizationService taskAuthorizationService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _taskAuthorizationService = taskAuthorizationService;
    }

    public async Task<List<TaskFileDto>> Handle(GetTaskFilesQuery request, CancellationToken cancellationToken)
    {
        var userId = _currentUserService.UserId;
        // A missing user id throws without calling the authorization service. The permission name
        // is a literal and must match the authorization service's name exactly.
        if (!userId.HasValue || !await _taskAuthorizationService.HasPermissionForTaskAsync(userId.Value, request.TaskId, "Просмотр задач", cancellationToken))
            throw new ForbiddenAccessException();

        // Versions are loaded eagerly because GetCurrentVersion runs on the loaded entity after
        // the query. AsNoTracking fits because nothing here is saved back.
        var files = await _context.TaskFiles
            .Where(tf => tf.TaskId == request.TaskId)
            .Include(tf => tf.File)
                .ThenInclude(f => f.Versions)
            .Include(tf => tf.AttachedBy)
            .OrderByDescending(tf => tf.AttachedAt)
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // Mapping runs after ToListAsync, so GetCurrentVersion and GetMimeTypeFromFileName never
        // have to be translated to SQL. A row with no loaded file gets the name "Unknown", an
        // empty path, size 0, a null modified date and a null MIME type.
        return files.Select(tf =>
        {
            // Получаем текущую версию файла для получения информации (размер, дата, MIME-тип)
            var currentVersion = tf.File?.GetCurrentVersion();
            
            return new TaskFileDto
            {
                TaskId = tf.TaskId,
                FileId = tf.FileId,
                FileName = tf.File?.Name ?? "Unknown",
                VirtualPath = tf.File?.Path ?? "",
                FileSize = currentVersion?.FileSize ?? 0,
                AttachmentType = tf.AttachmentType,
                Description = tf.Description,
                AttachedById = tf.AttachedById,
                AttachedByName = tf.AttachedBy?.FullName ?? "Unknown",
                AttachedAt = tf.AttachedAt,
                AttachedVersionNumber = tf.AttachedVersionNumber,
                IsRequired = tf.IsRequired,
                FileModifiedAt = currentVersion?.CreatedAt, // Дата создания текущей версии используется как дата изменения
                MimeType = GetMimeTypeFromFileName(tf.File?.Name) // MIME-тип определяется по расширению
            };
        }).ToList();
    }
    
    /// <summary>
    /// Определить MIME-тип по расширению файла
    /// </summary>
    private static string? GetMimeTypeFromFileName(string? fileName)
    {
        // Only a null or empty name yields null; every other name gets some MIME type.
        if (string.IsNullOrEmpty(fileName))
            return null;
        
        // Only the last extension counts, and case is ignored: "Plan.v2.PDF" gives ".PDF", then
        // ".pdf", then "application/pdf".
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        
        // Unlisted extensions fall back to application/octet-stream. This includes names with no
        // dot, whose extension is empty.
        return extension switch
        {
            ".pdf" => "application/pdf",
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xls" => "application/vnd.ms-excel",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".ppt" => "application/vnd.ms-powerpoint",
            ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".txt" => "text/plain",
            ".dwg" => "image/vnd.dwg",
            ".dxf" => "image/vnd.dxf",
            ".zip" => "application/zip",
            ".rar" => "application/x-rar-compressed",
            _ => "application/octet-stream"
        };
    }
}
